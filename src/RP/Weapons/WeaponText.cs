/*
 * Builds a weapon's description by joining sentences with spaces. An optional leading text comes
 * first, then the hilt parts and balance for a sword or the head and haft otherwise, then quality
 * and the iron and brittle notes. Patterns go through t before formatting, so a translation must
 * keep the same {0}-style placeholders.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace RP.Weapons
{
    /// <summary>Описание оружия. Фразы проходят через переводчик <c>t</c>, имена частей — через <c>name</c>.</summary>
    public static class WeaponText
    {
        public const string Hilted = "Hilted at a cutler's bench: {0}, {1}, {2}.";
        public const string Balance = "Balances {0} cm before the cross: {1}.";
        public const string Scabbard = "It has its scabbard.";
        public const string Hafted = "Head: {0}; haft: {1}.";
        public const string Quality = "Forged at quality {0}.";
        public const string Iron = "Munition iron: it dulls twice as fast.";
        public const string Brittle = "Tempered too hard: the edge may chip.";

        public static string Describe(WeaponBuild b, WeaponStats s, Func<string, string> t, Func<string, string> name, string before = null)
        {
            // Null delegates become the identity, so the English patterns and raw ids are used
            // unchanged.
            if (t == null) { t = x => x; }
            if (name == null) { name = x => x; }
            string F(string pattern, params object[] parts) { return string.Format(CultureInfo.InvariantCulture, t(pattern), parts); }
            // A part without a name falls back to its id, and either result is passed through t.
            string N(PartRef p) { return t(name(p.Id) ?? p.Id); }
            var lines = new List<string>();
            if (!string.IsNullOrEmpty(before)) { lines.Add(t(before)); }
            if (b.Kind == BuildKind.Sword)
            {
                lines.Add(F(Hilted, N(b.Guard), N(b.Grip), N(b.Pommel)));
                // The balance is printed with at most one decimal, so 7.46 gives "7.5" and 7.0
                // gives "7". The Feel value is translated like any other phrase.
                lines.Add(F(Balance, s.BalanceCm.ToString("0.#", CultureInfo.InvariantCulture), t(s.Feel)));
                if (b.HasScabbard) { lines.Add(t(Scabbard)); }
            }
            else { lines.Add(F(Hafted, N(b.Head), N(b.Haft))); }
            lines.Add(F(Quality, s.Quality));
            // The iron sentence depends on DullRate being above 1, not on the Iron flag.
            if (s.DullRate > 1) { lines.Add(t(Iron)); }
            if (s.Brittle) { lines.Add(t(Brittle)); }
            return string.Join(" ", lines);
        }

        /// <summary>Все фразы этого текста — для проверки перевода (каждая ли фраза есть в словаре).</summary>
        public static readonly string[] All =
        {
            Hilted, Balance, Scabbard, Hafted, Quality, Iron, Brittle,
            WeaponStats.Quick, WeaponStats.Balanced, WeaponStats.BladeHeavy
        };
    }
}
