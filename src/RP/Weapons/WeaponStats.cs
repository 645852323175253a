/*
 * Computes a built weapon's final numbers from a parts book, the build, and the baseline numbers
 * of the prefab it is compared with. Swords multiply blade frame values by guard, grip and pommel
 * factors and sum their balance offsets. Other kinds scale the baseline by quality. Every result
 * then passes through the book's limits, either given the baseline value or absolute, and any
 * value those limits change is named in Clamped.
 */
using System;
using RP.Items;

namespace RP.Weapons
{
    /// <summary>Числа прежнего оружия (префаба), с которыми сравнивается сборка.</summary>
    public sealed class Baseline
    {
        public double Damage;
        public double Poise;
        public double Windup;
        public double Recovery;
        public double HandGuard;
        public double ArmorPierce;
        public bool OneHanded;

        /// <summary>
        /// Swing defaults to 1, while the other numbers default to 0.
        /// </summary>
        public double Swing = 1;

        /// <summary>
        /// A shallow copy, but every field is a value type, so the clone shares nothing with the
        /// original.
        /// </summary>
        public Baseline Clone() { return (Baseline)MemberwiseClone(); }
    }

    /// <summary>Числа собранного оружия: урон, темп, баланс, качество и цена.</summary>
    public sealed class WeaponStats
    {
        public double Damage;
        public double Poise;
        public double Windup;
        public double Recovery;
        public double Swing;
        public double HandGuard;
        public double ArmorPierce;
        public int Quality;
        public bool Iron;
        public bool Brittle;
        public double KeenCap;
        public double Toughness;
        public double BalanceCm;
        /// <summary>
        /// These defaults of 1 survive in whichever branch of Derive leaves them unset: hafted
        /// builds keep DullRate 1 and swords keep ToolSpeed 1.
        /// </summary>
        public double DullRate = 1;
        public double ToolSpeed = 1;

        /// <summary>Характер по балансу относительно клинка.</summary>
        public const string Quick = "quick", Balanced = "balanced", BladeHeavy = "blade-heavy";
        public string Feel;
        public int Price;

        /// <summary>Имена поправленных величин через запятую.</summary>
        public string Clamped = "";
        public string Prefab;
        public string Name;

        /// <summary>Числа оружия по сборке и прежнему оружию; null, если сборка не проходит проверку.</summary>
        public static WeaponStats Derive(PartsBook book, WeaponBuild b, Baseline prefab, ItemDefs items = null)
        {
            // A missing input, or a build that WeaponRules.Check rejects, gives null rather than
            // partial stats.
            if (book == null || b == null || prefab == null || WeaponRules.Check(book, b) != null) { return null; }
            QualityRules q = book.Quality;
            MaterialRule m = b.Iron ? book.Iron : book.Steel;
            int quality = WeaponRules.QualityOf(book, b);
            var s = new WeaponStats
            {
                Quality = quality,
                Iron = b.Iron,
                Brittle = b.Brittle,
                KeenCap = q.KeenCap(quality),
                Toughness = q.Toughness(quality),
                Prefab = WeaponRules.PrefabOf(book, b),
                Price = WeaponRules.Price(book, b, items)
            };
            if (b.Kind == BuildKind.Sword)
            {
                BladeFrame f = book.Frame(b.Blade.Id);
                HiltPart g = book.Part(b.Guard.Id), gr = book.Part(b.Grip.Id), p = book.Part(b.Pommel.Id);
                s.Name = f.Name;
                // Damage is the product of the frame, quality, pommel and material factors. For
                // example, frame 20, quality 1.1, pommel 1.0 and material 0.9 give 19.8.
                s.Damage = f.Dmg * q.Damage(quality) * p.Dmg * m.Dmg;
                s.Poise = f.Poise * p.Poise;
                s.Windup = f.Windup * g.Windup * gr.Windup * p.Windup;
                s.Recovery = f.Recovery * g.Recovery * gr.Recovery * p.Recovery;
                s.Swing = f.Swing;
                s.HandGuard = g.HandGuard;
                s.ArmorPierce = f.Ap + q.ApAdd(quality);
                s.DullRate = m.DullRate;
                s.BalanceCm = f.BalanceCm + g.BalanceCm + gr.BalanceCm + p.BalanceCm;
                // Feel compares the summed balance with the bare frame's. A total lower by at
                // least 1.5 is Quick and higher by at least 1.5 is BladeHeavy, so frame 10 with
                // parts summing -2 gives 8 and Quick.
                s.Feel = s.BalanceCm <= f.BalanceCm - 1.5 ? Quick : s.BalanceCm >= f.BalanceCm + 1.5 ? BladeHeavy : Balanced;
            }
            else
            {
                HeadDef h = book.Head(b.Head.Id);
                s.Damage = prefab.Damage * q.Damage(quality);
                s.Poise = prefab.Poise * q.Damage(quality);
                s.Windup = prefab.Windup;
                s.Recovery = prefab.Recovery;
                s.Swing = prefab.Swing;
                s.HandGuard = prefab.HandGuard;
                s.ArmorPierce = prefab.ArmorPierce + q.ApAdd(quality);
                // Only heads flagged as tools get a quality-based tool speed.
                s.ToolSpeed = h.Tool ? q.ToolSpeed(quality) : 1;
            }
            // Damage through Swing go through book ranges that also receive the prefab's value,
            // while HandGuard and ArmorPierce use Abs without it. Keep records each name whose
            // value the limit moved.
            s.Damage = s.Keep("damage", s.Damage, book.Damage.Of(s.Damage, prefab.Damage));
            s.Poise = s.Keep("poise", s.Poise, book.Poise.Of(s.Poise, prefab.Poise));
            s.Windup = s.Keep("windup", s.Windup, book.Windup.Of(s.Windup, prefab.Windup));
            s.Recovery = s.Keep("recovery", s.Recovery, book.Recovery.Of(s.Recovery, prefab.Recovery));
            s.Swing = s.Keep("swing", s.Swing, book.Swing.Of(s.Swing, prefab.Swing));
            s.HandGuard = s.Keep("handGuard", s.HandGuard, book.HandGuard.Abs(s.HandGuard));
            s.ArmorPierce = s.Keep("armorPierce", s.ArmorPierce, book.ArmorPierce.Abs(s.ArmorPierce));
            return s;
        }

        private double Keep(string what, double wanted, double kept)
        {
            // Differences up to 1e-9 count as unchanged. Names are joined in call order without
            // spaces, for example "damage,windup".
            if (Math.Abs(wanted - kept) > 1e-9) { Clamped = Clamped.Length == 0 ? what : Clamped + "," + what; }
            return kept;
        }

        /// <summary>Отношение к прежнему значению; при нулевом прежнем — 1.</summary>
        public static double Ratio(double value, double prefab) { return Math.Abs(prefab) < 1e-9 ? 1 : value / prefab; }
    }
}
