using System;
using System.Globalization;
using Newtonsoft.Json.Linq;
using Net;
using UnityEngine;

namespace Modes.Rp
{
    /// <summary>
    /// What a character looks like, as data rather than as a prefab - the indices the
    /// character editor cycles, chosen by hand or taken from a roll. A saved look that does not
    /// fit the current libraries is replaced by the plain one.
    /// </summary>
    public struct CharacterLook : IEquatable<CharacterLook>
    {
        /// <summary>
        /// All fields are indices. Clothes indexes Dyes, not the saved dye number.
        /// </summary>
        public int Hair, Beard, HairColour, Eyes, Skin, Clothes;

        /// <summary>The clothing dyes a character can wear: the saved dye number, its name, the
        /// garment piece and its colour.</summary>
        public static readonly (byte dye, string word, string rig, Color32 colour)[] Dyes = new (byte dye, string word, string rig, Color32 colour)[]
        {
            (1,  "Undyed",     "SmockLinen",  new Color32(232, 224, 204, 255)),
            (15, "Brown",      "TunicRusset", new Color32(92, 64, 44, 255)),
            (14, "Grey wool",  "TunicGrey",   new Color32(128, 124, 118, 255)),
            (4,  "Madder red", "TunicMadder", new Color32(156, 42, 42, 255)),
            (3,  "Woad blue",  "TunicWoad",   new Color32(58, 90, 140, 255)),
        };

        /// <summary>The pieces every character wears under its dyed garment.</summary>
        public static readonly string[] Under = new[] { "ShirtLinen", "LegsWraps", "Krpce", "Krpce", "Belt" };

        /// <summary>What every character wears before anything is spent on it.</summary>
        public static readonly CharacterLook Plain = new CharacterLook { Hair = 2, HairColour = 1, Clothes = 1 };

        /// <summary>
        /// The pieces a character wears: the ones under, then the dyed garment.
        /// </summary>
        public string[] Pieces()
        {
            var pieces = new string[Under.Length + 1];
            Array.Copy(Under, pieces, Under.Length);
            // Clamped, so an out-of-range Clothes still yields a garment. For example, 9 gives the
            // last dye's piece.
            pieces[Under.Length] = Dyes[Mathf.Clamp(Clothes, 0, Dyes.Length - 1)].rig;
            return pieces;
        }

        public bool Fits { get { return FitsIn(Player.HairLook.Hairs.Length, Player.HairLook.Beards.Length, Player.HairLook.Colours.Length, Player.BodyLook.Eyes.Length, Player.BodyLook.Skins.Length); } }

        /// <summary>
        /// Another make's counts - a look saved or given out in one cannot be known to fit in
        /// another even when it happens to sit inside the limits used here.
        /// </summary>
        public bool FitsIn(int hairs, int beards, int colours, int eyes, int skins)
        {
            return In(Hair, hairs) && In(Beard, beards) && In(HairColour, colours)
                && In(Eyes, eyes) && In(Skin, skins) && In(Clothes, Dyes.Length);
        }

        private static bool In(int value, int count)
        {
            return value >= 0 && value < count;
        }

        public static CharacterLook Rolled(int seed)
        {
            // Hair comes from the game's own hair pick; the rest is rolled from the same seed.
            var chance = new System.Random(seed);
            // Only eyes, skin and clothes come from chance. Hair, beard and colour come from
            // HairPick.
            var (hair, beard, colour) = Player.HairPick.Pick(seed);
            return new CharacterLook
            {
                Hair = hair,
                Beard = beard,
                HairColour = colour,
                Eyes = chance.Next(Player.BodyLook.Eyes.Length),
                Skin = chance.Next(Player.BodyLook.Skins.Length),
                Clothes = chance.Next(Dyes.Length),
            };
        }

        public JObject ToJson(DateTime made)
        {
            return new JObject
            {
                ["made"] = made.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                ["hair"] = Hair,
                ["beard"] = Beard,
                ["hairColour"] = HairColour,
                ["eyes"] = Eyes,
                ["skin"] = Skin,
                ["clothes"] = Dyes[Mathf.Clamp(Clothes, 0, Dyes.Length - 1)].dye,
            };
        }

        /// <summary>Null for the content of a file written before this shape - nothing about one
        /// is remembered at all, so there is nothing to build back from it.</summary>
        public static CharacterLook? FromJson(JToken data)
        {
            // An old-shape file gives null, not Plain, so the caller can tell "nothing saved" from
            // "reset".
            if (!(data is JObject o) || o["made"] == null)
            {
                return null;
            }
            // A missing clothes value reads as dye 1, index 0. An unknown dye number gives index
            // -1, which Max turns into 0.
            int dye = (int?)o["clothes"] ?? 1;
            int index = Array.FindIndex(Dyes, d => d.dye == dye);
            var look = new CharacterLook
            {
                Hair = (int?)o["hair"] ?? 0,
                Beard = (int?)o["beard"] ?? 0,
                HairColour = (int?)o["hairColour"] ?? 0,
                Eyes = (int?)o["eyes"] ?? 0,
                Skin = (int?)o["skin"] ?? 0,
                Clothes = Mathf.Max(0, index),
            };
            // Any one field out of range replaces the whole look with Plain.
            return look.Fits ? look : Plain;
        }

        public void Write(Net.Wire.BitWriter w)
        {
            // One byte per field, carrying the index. Values above 255 wrap, and Read gives back 0
            // to 255 only.
            w.U8((byte)Hair);
            w.U8((byte)Beard);
            w.U8((byte)HairColour);
            w.U8((byte)Eyes);
            w.U8((byte)Skin);
            w.U8((byte)Clothes);
        }

        public static CharacterLook Read(ref Net.Wire.BitReader r)
        {
            return new CharacterLook { Hair = r.U8(), Beard = r.U8(), HairColour = r.U8(), Eyes = r.U8(), Skin = r.U8(), Clothes = r.U8() };
        }

        public bool Equals(CharacterLook o)
        {
            return Hair == o.Hair && Beard == o.Beard && HairColour == o.HairColour
                && Eyes == o.Eyes && Skin == o.Skin && Clothes == o.Clothes;
        }

        public override bool Equals(object obj)
        {
            return obj is CharacterLook look && Equals(look);
        }

        public override int GetHashCode()
        {
            // Three bits per field: Hair 2 with Clothes 1 gives 2 | 32768 = 32770. Larger values
            // overlap, which only makes collisions more likely.
            return Hair | (Beard << 3) | (HairColour << 6) | (Eyes << 9) | (Skin << 12) | (Clothes << 15);
        }
    }
}
