namespace RP.Boards
{
    using UnityEngine;

    // The boards' beat offset, one setting in milliseconds, up to 200,
    // kept in PlayerPrefs.
    public static class Rhythm
    {
        // The offset choices, in order, in milliseconds.
        public static readonly int[] Choices = { 0, 20, 40, 60, 80, 100, 130, 160, 200 };
        public const string Pref = "Setting.BeatOffset";
        /// <summary>
        /// -1 means not read yet. The first get loads the value from PlayerPrefs.
        /// </summary>
        private static int _ms = -1;

        public static int Ms
        {
            get
            {
                if (_ms < 0)
                {
                    // A stored value outside 0..200 is clamped as it is read.
                    _ms = Within(PlayerPrefs.GetInt(Pref, 0));
                }
                return _ms;
            }
            set
            {
                _ms = Within(value);
                // The clamped value is what gets stored, and it is written on every set.
                PlayerPrefs.SetInt(Pref, _ms);
            }
        }

        public static float Seconds => Ms / 1000f;

        /// <summary>
        /// Clamps to the last choice, so Choices must stay in ascending order.
        /// </summary>
        public static int Within(int ms) => Mathf.Clamp(ms, 0, Choices[Choices.Length - 1]);

        // The choice a stored value sits closest to (the lower when between
        // two): a stored value may name no choice.
        public static int ChoiceOf(int ms)
        {
            int nearest = 0;
            for (int i = 1; i < Choices.Length; i++)
            {
                // A strict < keeps the lower choice on a tie: 115 is 15 from both 100 and 130 and
                // gives 100.
                if (Mathf.Abs(Choices[i] - ms) < Mathf.Abs(Choices[nearest] - ms))
                {
                    nearest = i;
                }
            }
            return nearest;
        }
    }
}
