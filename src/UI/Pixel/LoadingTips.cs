/*
 * Picks random loading-screen tips from one of three sources, in order: tips supplied by
 * StudioText, English entries from a Text/tips JSON resource, or the built-in Lines array. Written
 * chooses the source and caches the array under StudioText.Version, so a new text version reloads
 * it. Any and Next draw from that array with Unity's random generator. The array is never empty,
 * since each source is used only when it has entries.
 */
using System;
using System.Collections.Generic;
using Core;
using Modding;
using UnityEngine;

namespace UI.Pixel
{
    // Tips for the load screen.
    public static class LoadingTips
    {
        /// <summary>
        /// Cached tip array. Null means it must be chosen again.
        /// </summary>
        private static string[] _written;
        /// <summary>
        /// StudioText.Version at the time _written was filled. A different current version discards
        /// the cache.
        /// </summary>
        private static int _writtenAt;

        // The tips from the game's text if it has any, else from Text/tips,
        // else the built-in English ones below. Cached per text version.
        private static string[] Written()
        {
            if (_written != null && _writtenAt == StudioText.Version) return _written;
            // The version is recorded before a source is chosen, so whichever of the three results
            // is used is cached under it.
            _writtenAt = StudioText.Version;
            // the tips that came with the game's text
            string[] fromText = StudioText.Tips;
            if (fromText != null && fromText.Length > 0) return _written = fromText;
            // else the mod's own
            TextAsset asset = ModResources.Load<TextAsset>("Text/tips");
            // Stays null when the resource is missing or its JSON fails to parse. A parse failure
            // is only logged, and the built-in tips are used.
            TipFile file = null;
            if (asset != null)
                try { file = JsonUtility.FromJson<TipFile>(asset.text); }
                catch (Exception e) { Debug.LogWarning("[LoadingTips] can't read Text/tips: " + e.Message); }

            List<string> tips = new List<string>();
            // Only the en text is kept. The group field is not used here, and entries that are
            // null or whitespace-only are skipped.
            if (file?.tips != null)
                foreach (Tip t in file.tips)
                    if (!string.IsNullOrWhiteSpace(t?.en)) tips.Add(t.en);
            string[] result = tips.Count > 0 ? tips.ToArray() : Lines;  // nothing from the file - the ones below
            _written = result;
            return result;
        }

        // clears the cache when the runtime starts up
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => _written = null;

        public static string Any()
        {
            string[] written = Written();
            // Random.Range with ints excludes the upper bound, so for 18 tips the index runs from
            // 0 to 17.
            return written[UnityEngine.Random.Range(0, written.Length)];
        }

        // another one than `was`
        public static string Next(string was)
        {
            string[] written = Written();
            // With a single tip there is nothing else to choose, so that tip is returned even if
            // it equals was.
            if (written.Length < 2) return written[0];
            string nextTip;
            // Redraws until the pick differs from was by string value. If was is not among the
            // tips, the first draw is accepted.
            do { nextTip = written[UnityEngine.Random.Range(0, written.Length)]; }
            while (nextTip == was);
            return nextTip;
        }

        // The tips file - tips, each with a group and the text in English.
        [Serializable] private class TipFile { public Tip[] tips; }
        /// <summary>
        /// The field names must match the JSON keys for JsonUtility to fill them.
        /// </summary>
        [Serializable] private class Tip { public string en; public string group; }

        // the built-in tips, one per line
        private static readonly string[] Lines =
        {
            "Albert of Habsburg was crowned King of Hungary on the first day of 1438, and the kingdom waits to see what kind of king he makes.",
            "The Hron runs down from the Low Tatras past Banská Bystrica, Zvolen and Žiar, all the way to the Danube.",
            "Zvolen castle keeps watch where the Slatina flows into the Hron and the roads of the valley meet.",
            "The Benedictines of Hronský Beňadik have kept their abbey over the Hron since 1075.",
            "Kremnica's mint strikes the gold florins that the whole of Europe trusts.",
            "Silver from Banská Štiavnica and copper from Banská Bystrica make the mining towns rich - and envied.",
            "A gold florin is a hundred denars, or twenty-five Prague groschen. Bread and ale are paid in denars, horses and mail in florins.",
            "Hussite bands have raided the north of the kingdom for years, and men who fought in Bohemia are met on every road.",
            "Mail wants padding under it, and a helmet a cap or a coif - armour is put on from the skin out.",
            "A weapon that takes both hands cannot be taken up with a shield on your arm.",
            "Crouched and unseen beside somebody, a careful hand can lighten their purse. A sleeper feels it least.",
            "Mud and deep water slow you and tire you, and every ground carries the sound of your steps differently.",
            "Hurt, you tire sooner - a wound bleeding wants a bandage before anything else.",
            "A guard raised at the last moment turns a blow aside and leaves the one who threw it open.",
            "People remember who hurt them, and some come looking.",
            "Dice offered by a stranger are not always honest - some are weighted.",
            "Finer locks have more pins and less patience.",
            "Dying takes you back to where you last saved - write in the diary, or sleep in a bed, while nobody is after you."
        };
    }
}
