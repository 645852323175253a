using System;
using Saving;
using UnityEngine;
using Net.Wire;

namespace Modes.Brawl
{
    // A round race: everyone keeps a rifle and a pistol and a blade, no
    // harness beyond what the arena grants. Pistol rounds bring everyone
    // back to the pistol. Swap at HalfAfter.
    public static class Gunfight
    {
        public const int WinsFor    = 8;
        public const int HalfAfter  = 7;   // rounds played before the sides swap
        public const float RoundFor = 115f;

        public const string Rifle   = "thing/AKs-74u";
        public const string Pistol  = "thing/DesertEagle";
        const int RifleSlot = 0, PistolSlot = 1;
        const string Knife = "Knife";

        public static bool Active => ArenaRules.Current.Issued;
        /// <summary>
        /// Rounds 1 and 8 open each half because HalfAfter is 7. The 8 is written out and must move
        /// with HalfAfter.
        /// </summary>
        public static bool PistolRound => Active && (Skirmish.Round == 1 || Skirmish.Round == 8);
        public static bool Swapped => Active && Skirmish.Round > HalfAfter;

        // The break between the two halves.
        public static bool HalfTime => Active
            && Skirmish.Round == HalfAfter
            && Skirmish.Now == Skirmish.Phase.Over
            && !Skirmish.MatchOver;

        // Same harness for everyone: just what the arena grants.
        static readonly string[] Harness = {
            "ArmingCap", "KettlehatComb", "PaddedCollar", "PaddedJack", "Hose", "Boots",
        };

        public static Loadout Issue(Loadout l) {
            if (!Active) return l;
            // Falls back to BrawlKit.Fallback when the kit has no "Knife". Hilts, tints, shield
            // and carried weapons are all cleared so nothing from the player's own kit carries
            // over.
            int knife = Array.IndexOf(BrawlKit.Weapons, Knife);
            l.Weapon = knife >= 0 ? knife : BrawlKit.Fallback;
            l.Hilt = new string[4];
            l.WeaponTints = new byte[3];
            l.Shield = -1;
            for (int i = 0; i < l.Carried.Length; i++) {
                l.Carried[i] = -1;
                l.CarriedHilts[i] = new string[4];
                l.CarriedTints[i] = new byte[3];
            }
            l.Pieces.Clear();
            // Harness names BrawlKit doesn't know are skipped without notice.
            foreach (var n in Harness) {
                int i = BrawlKit.PieceIndex(n);
                if (i >= 0) l.Pieces.Add(i);
            }
            return l;
        }

        // The armory equip that mirrors it: rifle slot, pistol slot, knife,
        // hold the rifle. Pistol rounds hold the pistol.
        public static Alpha.LoadoutRecord Record(Loadout l) {
            var rec = BrawlKit.Record(l.Weapon, l.Pieces, -1, null);
            // No rifle in pistol rounds, or when its prefab is missing.
            bool hasRifle  = !PistolRound && Saving.Content.Prefab(Rifle) != null;
            if (hasRifle) rec.Slot[RifleSlot] = Rifle;
            if (Saving.Content.Prefab(Pistol) != null) rec.Slot[PistolSlot] = Pistol;
            // Holds the rifle, else the pistol, else whatever BrawlKit.Record chose.
            rec.Main = hasRifle ? (sbyte)RifleSlot
                          : (rec.Slot[PistolSlot] != null ? (sbyte)PistolSlot : rec.Main);
            // -1 empties the off hand and arm, and Sheathed false leaves the main weapon drawn.
            rec.Off = rec.Arm = -1;
            rec.Sheathed = false;
            return rec;
        }
    }
}
