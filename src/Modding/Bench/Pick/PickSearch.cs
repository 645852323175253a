using System;
using System.Collections.Generic;
using System.Linq;
using Modding.Bench.Flow;

namespace Modding.Bench.Pick
{
    /// <summary>
    /// Finding a pickable by the words typed. A name that starts with a word
    /// ranks first, then one with a word that starts with it, then one that
    /// contains it, then a match anywhere else; the shorter name wins.
    /// </summary>
    public static class PickSearch
    {
        /// <summary>
        /// Score compares these words against lower-case text with ordinal comparisons, so they
        /// must already be lower case to match.
        /// </summary>
        public static string[] Words(string query) => Palette.Words(query);
        /// <summary>The most results kept when words are typed.</summary>
        public const int MostFound = 300;

        /// <summary>
        /// Both sound kinds read "Sounds", so they share one group when grouped by kind name.
        /// </summary>
        public static string KindName(PickKind k) => k switch
        {
            PickKind.Item => "Items", PickKind.Thing => "Things", PickKind.Quest => "Quests",
            PickKind.Dialogue => "Dialogues", PickKind.Asset => "Settings", PickKind.Rp => "RP rows",
            PickKind.Picture => "Pictures", PickKind.Sound => "Sounds", PickKind.SoundSet => "Sounds",
            PickKind.Text => "Texts", PickKind.Line => "Lines", PickKind.Bark => "Situations",
            PickKind.Merchant => "Merchants", PickKind.Mod => "Mods", _ => "Choices",
        };
        /// <summary>What the list is grouped under: a mod's own group, else what it is.</summary>
        public static string GroupOf(Pickable p)
        {
            if (!string.IsNullOrEmpty(p.Group)) return p.Group;
            return KindName(p.Kind);
        }
        /// <summary>
        /// Every word must hit somewhere, or the whole score is 0. One word starting a 5-letter
        /// title scores 80 - 5/4 + 1 = 80; on a 40-letter title it scores 80 - 10 + 1 = 71. The
        /// weakest match, 15 - 10 + 1 = 6, is still above 0, so every match passes Find's filter.
        /// </summary>
        public static int Score(Pickable p, string[] words)
        {
            // The lowered text is built once and kept on the pickable; its first line is the
            // title.
            if (p.Lower == null) p.Lower = (p.Title + "\n" + p.Value + "\n" + p.Group + "\n" + p.FromTitle).ToLowerInvariant();
            string head = p.Lower.Substring(0, p.Lower.IndexOf('\n'));
            int s = 0;
            foreach (string w in words)
            {
                // Matching ' ' plus the word finds it at the start of any later word in the title.
                int part = head.StartsWith(w, StringComparison.Ordinal) ? 80
                         : head.Contains(' ' + w) ? 60
                         : head.Contains(w) ? 40
                         : p.Lower.Contains(w) ? 15 : 0;
                if (part == 0) return 0;
                s += part;
            }
            return s - Math.Min(head.Length, 40) / 4 + 1;
        }
        /// <summary>
        /// What is left in sight, and in what order: by where it came from,
        /// then by score, or by group with no words typed, then by title.
        /// </summary>
        public static List<Pickable> Find(IEnumerable<Pickable> all, PickWant want, string query, PickKind? only = null)
        {
            // With no words every candidate scores 1, so the order falls to source, group and
            // title.
            string[] words = Words(query);
            List<(Pickable p, int s)> ok = new List<(Pickable, int)>();
            // When given, only keeps a single kind and overrides want; with neither, everything
            // passes.
            foreach (Pickable p in all)
                if (!(only.HasValue ? p.Kind != only.Value : want != null && !want.Takes(p.Kind)))
                { int s = words.Length == 0 ? 1 : Score(p, words); if (s > 0) ok.Add((p, s)); }
            ok.Sort((a, b) =>
            {
                // PickFrom's declared order decides which source comes first.
                if (a.p.From != b.p.From) return a.p.From.CompareTo(b.p.From);
                // Needed entries stay together under each source's title.
                if (a.p.From == PickFrom.Needed && a.p.FromTitle != b.p.FromTitle)
                    return string.Compare(a.p.FromTitle, b.p.FromTitle, StringComparison.OrdinalIgnoreCase);
                if (words.Length != 0 && a.s != b.s) return b.s.CompareTo(a.s);
                if (words.Length == 0)
                {
                    int g2 = string.Compare(GroupOf(a.p), GroupOf(b.p), StringComparison.OrdinalIgnoreCase);
                    if (g2 != 0) return g2;
                }
                return string.Compare(a.p.Title, b.p.Title, StringComparison.OrdinalIgnoreCase);
            });
            // The MostFound cap applies only when words are typed; an empty query lists
            // everything.
            List<Pickable> results = new List<Pickable>(Math.Min(ok.Count, words.Length != 0 ? MostFound : ok.Count));
            foreach ((Pickable p, int s) in ok)
            {
                if (words.Length != 0 && results.Count >= MostFound) break;
                results.Add(p);
            }
            return results;
        }
        /// <summary>Where a result came from, shown with the result.</summary>
        public static string Section(Pickable p, string modTitle) => p.From switch
        {
            PickFrom.Mod => string.IsNullOrEmpty(modTitle) ? "This mod" : modTitle,
            PickFrom.Needed => p.FromTitle ?? "Needed",
            _ => "The game",
        };
    }
}
