using System;
using System.Text;
using Modding.Graphs;
using UnityEngine;

namespace Modding.Bench.Flow
{
    /// <summary>
    /// How wide a line of text is, known without drawing it.
    ///
    /// The advances of each face are written down once, here, and a width is worked out
    /// by adding numbers. A character outside the table counts as its plain letter, or as
    /// an "o" where it has none.
    /// </summary>
    public static class FlowText
    {
        /// <summary>
        /// Which face's table to use. They are not metric compatible, so a box measured
        /// for one would come up short when drawn in the other.
        /// </summary>
        public enum Face
        {
            /// <summary>The regular cut.</summary>
            Regular,
            /// <summary>The semi bold cut - headers.</summary>
            Semi,
            /// <summary>A fixed width face, 0.6 em a character.</summary>
            Mono,
        }


        /// <summary>How wide a text is at a font size, in the given face.</summary>
        public static float Width(string text, float size, Face face = Face.Regular)
        {
            if (string.IsNullOrEmpty(text)) return 0f;
            // Mono counts UTF-16 units at 0.6 em each. "local" at size 10 is 5 × 0.6 × 10 = 30
            // pixels.
            if (face == Face.Mono) return text.Length * 0.6f * size;

            // Semi has its own table; every other face falls to Inter's.
            float[] table = face == Face.Semi ? Semi : Inter;
            float em = 0f;
            foreach (char ch in text)
            {
                // Anything from 127 up is first reduced to a plain letter. 127 itself has none, so
                // it counts as "o".
                char c = ch < 127 ? ch : Plain(ch);
                // The tables hold 95 entries, one for each code from 32 to 126, so the index is
                // the code minus 32. A control character below 32 counts as 0.6 em. The sum is in
                // ems and is scaled by size at the end.
                em += c >= ' ' && c < 127 ? table[c - 32] : 0.6f;
            }
            return em * size;
        }


        /// <summary>The letter under a character's accents, or "o" when there is none in the table.</summary>
        private static char Plain(char c)
        {
            // FormD splits an accented letter into its base and the accent, so "é" measures as
            // "e". A character whose first part is not below 127 measures as "o".
            if (char.IsSurrogate(c)) return 'o';
            string bare = c.ToString().Normalize(NormalizationForm.FormD);
            return bare.Length > 0 && bare[0] < 127 ? bare[0] : 'o';
        }


        /// <summary>Inter's advances at one em, for characters 32 to 126.</summary>
        private static readonly float[] Inter = {
            0.28f, 0.29f, 0.41f, 0.63f, 0.64f, 0.8f, 0.64f, 0.23f, 0.36f, 0.36f,
            0.5f, 0.66f, 0.28f, 0.46f, 0.27f, 0.36f, 0.62f, 0.46f, 0.61f, 0.63f,
            0.64f, 0.61f, 0.62f, 0.58f, 0.62f, 0.62f, 0.27f, 0.29f, 0.66f, 0.66f,
            0.66f, 0.5f, 0.94f, 0.67f, 0.65f, 0.73f, 0.72f, 0.6f, 0.59f, 0.74f,
            0.74f, 0.26f, 0.54f, 0.65f, 0.56f, 0.89f, 0.76f, 0.76f, 0.63f, 0.76f,
            0.64f, 0.64f, 0.65f, 0.74f, 0.68f, 0.95f, 0.64f, 0.66f, 0.62f, 0.36f,
            0.36f, 0.36f, 0.47f, 0.45f, 0.5f, 0.56f, 0.62f, 0.56f, 0.62f, 0.58f,
            0.37f, 0.61f, 0.6f, 0.24f, 0.24f, 0.55f, 0.24f, 0.87f, 0.59f, 0.59f,
            0.61f, 0.61f, 0.38f, 0.52f, 0.36f, 0.59f, 0.56f, 0.81f, 0.54f, 0.56f,
            0.54f, 0.36f, 0.33f, 0.36f, 0.66f,
        };


        /// <summary>The semi bold cut's advances, for the same characters.</summary>
        private static readonly float[] Semi = {
            0.25f, 0.32f, 0.4f, 0.64f, 0.66f, 0.84f, 0.66f, 0.22f, 0.39f, 0.39f,
            0.54f, 0.67f, 0.3f, 0.47f, 0.3f, 0.38f, 0.66f, 0.48f, 0.62f, 0.65f,
            0.67f, 0.63f, 0.65f, 0.59f, 0.64f, 0.64f, 0.3f, 0.3f, 0.67f, 0.67f,
            0.66f, 0.55f, 1f, 0.72f, 0.65f, 0.74f, 0.72f, 0.61f, 0.58f, 0.76f,
            0.74f, 0.27f, 0.56f, 0.67f, 0.56f, 0.9f, 0.74f, 0.77f, 0.64f, 0.77f,
            0.65f, 0.66f, 0.66f, 0.73f, 0.72f, 1.01f, 0.69f, 0.71f, 0.66f, 0.39f,
            0.38f, 0.39f, 0.49f, 0.47f, 0.5f, 0.57f, 0.62f, 0.57f, 0.62f, 0.59f,
            0.37f, 0.63f, 0.62f, 0.27f, 0.27f, 0.57f, 0.27f, 0.9f, 0.62f, 0.6f,
            0.62f, 0.63f, 0.4f, 0.55f, 0.38f, 0.62f, 0.58f, 0.84f, 0.56f, 0.58f,
            0.57f, 0.39f, 0.36f, 0.39f, 0.68f,
        };
    }
}
