using System;
using Animals;

namespace Alpha
{
    /// Roll a horse's looks out of the ones the game has, so nobody fixes a value into the prefab.
    public static class HorseDice
    {
        /// The kinds of riding saddle a rolled horse can wear.
        public static readonly Saddle[] Ridden =
        {
            Saddle.Riding, Saddle.Bohemian, Saddle.War, Saddle.Court, Saddle.Hungarian
        };

        /// Roll it. `rnd` is whatever stream the caller has, so one random number source serves
        /// everything.
        public static void Roll(HorseLook look, Random rnd)
        {
            // The bound is exclusive, so this picks coats 0 to 22.
            look.coat = (Coat)rnd.Next(23);
            look.size = Range(rnd, 0.8f, 1f);
            look.heavy = Range(rnd, 0.2f, 0.6f);
            look.neck = Range(rnd, -0.3f, 0.3f);
            look.head = Range(rnd, -0.3f, 0.3f);
            look.tail = Range(rnd, 0.8f, 1.15f);
            look.mane = Range(rnd, 0.7f, 1.2f);
            look.maneLeft = rnd.Next(2) == 0;
            // A face is plain half the time; otherwise it is one of the marks numbered 1 to 6.
            look.face = rnd.NextDouble() < 0.5 ? FaceMark.None : (FaceMark)rnd.Next(1, 7);
            // An array of exactly four legs is reused; anything else, null included, is replaced.
            if (look.legs == null || look.legs.Length != 4) look.legs = new LegMark[4];
            for (int i = 0; i < look.legs.Length; i++)
                look.legs[i] = rnd.NextDouble() < 0.65 ? LegMark.None : (LegMark)rnd.Next(1, 5);

            look.halter = true;
            look.tack = true;
            look.saddle = Ridden[rnd.Next(Ridden.Length)];

            // The armour look is rolled even when no armour is worn, so switching armour on later
            // shows a full look.
            look.livery = (Livery)rnd.Next(9);
            look.armour = rnd.NextDouble() < 0.5;
            look.armourSkin = (ArmourSkin)rnd.Next(5);
            look.armourFinish = (ArmourFinish)rnd.Next(4);
            look.armourColour = (Livery)rnd.Next(9);
            // The tourney armour always wears its housings.
            look.drape = rnd.NextDouble() < 0.3 || (look.armour && look.armourSkin == ArmourSkin.Tourney);
            look.drapeSkin = (DrapeSkin)rnd.Next(2);
            look.drapeColour = (Livery)rnd.Next(9);
            look.drapeSecond = (Livery)rnd.Next(9);
        }

        /// <summary>
        /// NextDouble is in [0, 1), so the result is in [from, to). For example, 0.8 + 0.5 × 0.2 =
        /// 0.9.
        /// </summary>
        static float Range(Random rnd, float from, float to) => from + (float)rnd.NextDouble() * (to - from);
    }
}
