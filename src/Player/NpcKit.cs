/*
 * Holds one NPC kit asset: rank, clothing layers with chances, hair and beard choices, and the
 * weapon, off-hand, sidearm, slung and missile lists with their chances. Kits are loaded by id
 * from the mod resources under Kits/. A choice written as names joined by + is one set worn
 * together, and Set splits it into its pieces.
 */
using System;
using Modding;
using UnityEngine;

namespace Player
{
    [CreateAssetMenu(fileName = "Kit", menuName = "NPC/Kit")]
    public sealed class NpcKit : ScriptableObject
    {
        #region Gear

        public enum Rank { Poor, Common, Soldier, Noble }
        public Rank rank = Rank.Common;
        [Range(0f, 1f)]
        public float missileChance;
        [Tooltip("His side's tabard over what he wears. Without, his side shows as a sash.")]
        public bool bearsArms;
        /// <summary>
        /// Layers are read in order; a layer whose `dyed` is set takes the wearer's colours instead
        /// of a fixed one.
        /// </summary>
        public NpcKit.Layer[] wear = new NpcKit.Layer[0];
        /// <summary>
        /// Walks only dyed, non-null layers and splits each choice into its set. Example: choice
        /// "Helmet+Visor" matches "Visor". Matching is exact, so spaces around + are kept as part
        /// of the name.
        /// </summary>
        public bool Dyed(string piece)
        {
            foreach (var layer in wear)
            {
                if (layer == null || !layer.dyed) continue;
                foreach (var choice in layer.pieces)
                    foreach (var part in Set(choice))
                        if (part == piece) return true;
            }
            return false;
        }
        /// <summary>
        /// A null or empty choice gives no pieces instead of one empty name.
        /// </summary>
        public static string[] Set(string choice) =>
            string.IsNullOrEmpty(choice) ? Array.Empty<string>() : choice.Split('+');
        [Range(0f, 1f)]
        public float offHandChance;
        /// <summary>
        /// A null or empty id returns null without touching the resources.
        /// </summary>
        public static NpcKit Find(string id) =>
            string.IsNullOrEmpty(id) ? null : ModResources.Load<NpcKit>($"Kits/{id}");
        [Tooltip("Chance he has a beard; one of these, by name (HairLook.Beards).")]
        [Range(0f, 1f)]
        public float beardChance = 0.5f;
        [Tooltip("How he wears his hair, by name (HairLook.Hairs).")]
        public string[] hairs = { "Short" };
        [Tooltip("One of these in his hand.")]
        public string[] weapons = Array.Empty<string>();
        [Tooltip("One of these in the other hand, with a one-handed weapon only.")]
        public string[] offHands = Array.Empty<string>();
        [Tooltip("One of these on his belt - a knife, a dagger, a blade for when the weapon is lost.")]
        public string[] sidearms = Array.Empty<string>();
        [Range(0f, 1f)]
        public float sidearmChance = 1f;
        [Tooltip("One of these slung on his back with a crossbow - a pavise to shoot from behind.")]
        public string[] slung = Array.Empty<string>();
        [Tooltip("One of these carried to throw - a javelin, a throwing axe.")]
        public string[] missiles = Array.Empty<string>();
        public string[] beards = { "Stubble", "Short beard" };
        #endregion

        [Serializable]
        public sealed class Layer
        {
            [Tooltip("What it is - only for the inspector.")]
            public string name;
            [Tooltip("Its cloth takes his colours - a padded coat, plain hose - rather than being a piece made in a colour of its own.")]
            public bool dyed;
            [Tooltip("Chance he wears anything here at all.")]
            [Range(0f, 1f)]
            public float chance = 1f;
            [Tooltip("One of these, by name - or a set worn together, joined by + (a helmet, its visor and its aventail).")]
            public string[] pieces = Array.Empty<string>();
        }
    }
}
