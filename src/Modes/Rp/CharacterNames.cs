using System;
using System.Collections.Generic;
using System.Text;
using Net;

namespace Modes.Rp
{
    /// <summary>
    /// Character names: the books of given names and bynames a character may be made from, by form
    /// and kind, and the rules a typed name must pass before it is kept (Problem).
    ///
    /// No name may be vulgar or profane - these names are shown to everyone.
    /// </summary>
    public static class CharacterNames
    {
        /// <summary>What kind of byname a name carries.</summary>
        public enum Kind : byte
        {
            /// <summary>A place the person comes from.</summary>
            Place,
            /// <summary>A trade or office.</summary>
            Trade,
            /// <summary>The father's name, with -ov - "Jánov".</summary>
            Father,
        }

        /// <summary>The forms a character may be made in.</summary>
        public enum Form : byte
        {
            /// <summary>Slovak given names.</summary>
            Slovak,
            /// <summary>Hungarian given names.</summary>
            Hungarian,
            /// <summary>German given names.</summary>
            German,
        }

        /// <summary>
        /// Indexed by Form, so this order must match the enum. Given and Bynames are laid out by
        /// Form and Kind in the same way.
        /// </summary>
        public static readonly string[] FormNames =
        {
            "Slovak", "Hungarian", "German",
        };

        /// <summary>Given names, by Form.</summary>
        public static readonly string[][] Given =
        {
            new[] // Slovak
            {
                "Ján", "Juraj", "Mikuláš", "Peter", "Martin", "Michal", "Jakub", "Štefan", "Pavol", "Matej",
                "Tomáš", "Ondrej", "Blažej", "Benedik", "Šimon", "Vavrinec", "Lukáš", "Imrich", "Ladislav", "Valent",
                "Bartoš", "Kliment", "Havel", "Urban", "Vít", "Filip", "Hrehor", "Augustín",
            },
            new[] // Hungarian
            {
                "János", "György", "Miklós", "Péter", "Márton", "Mihály", "Jakab", "István", "Pál", "Mátyás",
                "Tamás", "András", "Balázs", "Benedek", "Simon", "Lukács", "Imre", "László", "Bálint", "Bertalan",
                "Kelemen", "Gál", "Orbán", "Gergely", "Antal", "Demeter", "Fábián", "Ambrus",
            },
            new[] // German
            {
                "Hans", "Jörg", "Niklas", "Peter", "Merten", "Michel", "Jakob", "Steffan", "Paul", "Mathes",
                "Thomas", "Andres", "Lorenz", "Kaspar", "Konrad", "Ulrich", "Heinrich", "Wolfgang", "Lienhart", "Bartholme",
                "Urban", "Veit", "Erhart", "Wenzel", "Seifried", "Dietrich", "Friedrich", "Oswald",
            },
        };

        /// <summary>The three kinds of byname a character may be made with.</summary>
        public static readonly string[] KindNames =
        {
            "Of a place", "A trade", "Father's name",
        };

        /// <summary>
        /// Bynames, by <see cref="Kind"/>: <see cref="Kind.Place"/>, <see cref="Kind.Trade"/>, and
        /// <see cref="Kind.Father"/> - the father's name joined with -ov.
        /// </summary>
        public static readonly string[][] Bynames =
        {
            new[]
            {
                "z Hronu", "zo Šášova", "z Podhradia", "zo Žarnovice", "z Kremnice", "zo Štiavnice", "zo Zvolena", "z Bystrice",
                "z Pukanca", "z Hliníka", "z Revišťa", "z Bzenice", "z Lovče", "z Tekova", "z Turca", "z Liptova",
                "z Nitry", "z Oravy",
            },
            new[]
            {
                "Kováč", "Mlynár", "Tesár", "Krajčír", "Švec", "Hrnčiar", "Rybár", "Pastier", "Kolár", "Bednár",
                "Mäsiar", "Pekár", "Tkáč", "Uhliar", "Baník", "Kožiar", "Sedlár", "Kamenár",
            },
            new[]
            {
                "Jánov", "Jurov", "Mikulášov", "Petrov", "Martinov", "Michalov", "Jakubov", "Štefanov", "Pavlov", "Matejov",
                "Tomášov", "Ondrejov", "Blažejov", "Benedikov", "Šimonov", "Lukášov", "Imrichov", "Valentov", "Bartošov", "Klimentov",
                "Havlov", "Urbanov", "Filipov", "Hrehorov",
            },
        };

        /// <summary>How long a name may be.</summary>
        public const int Least = 2;
        /// <summary>
        /// Counted in characters of the cleaned name. Most + 40 is also the limit for names on the
        /// wire.
        /// </summary>
        public const int Most = 24;

        /// <summary>How many words a name may be made of - a given name and the byname that goes with it.</summary>
        public const int MostWords = 4;

        /// <summary>
        /// The given name of <paramref name="name"/>: the first word of it, or all of it where there
        /// is none.
        /// </summary>
        public static string GivenOf(string? name)
        {
            var n = (name ?? "").Trim();
            var space = n.IndexOf(' ');
            // "Ján z Hronu" gives "Ján". A name with no space is all given name.
            return space < 0 ? n : n.Substring(0, space);
        }

        /// <summary>
        /// The byname of <paramref name="name"/>: what follows its given name, or "" where there is
        /// none.
        /// </summary>
        public static string BynameOf(string? name)
        {
            var n = (name ?? "").Trim();
            var space = n.IndexOf(' ');
            // "Ján z Hronu" gives "z Hronu".
            return space < 0 ? "" : n.Substring(space + 1).Trim();
        }

        /// <summary>
        /// <paramref name="name"/> with its given name replaced by <paramref name="given"/> and its
        /// byname left as it is.
        /// </summary>
        public static string WithGiven(string? name, string? given)
        {
            return Join(given, BynameOf(name));
        }

        /// <summary>
        /// <paramref name="name"/> with its byname replaced, its given name left - which is what
        /// adoption means: you keep your own first name and are somebody else's son.
        /// </summary>
        public static string WithByname(string? name, string? byname)
        {
            return Join(GivenOf(name), byname);
        }

        static string Join(string? given, string? byname)
        {
            if (string.IsNullOrEmpty(byname))
            {
                return given ?? "";
            }
            // If either part is missing, the other is returned alone with no stray space.
            return string.IsNullOrEmpty(given) ? byname! : given + " " + byname;
        }

        /// <summary>
        /// A proper name as TYPED, straightened: runs of letters separated by single spaces, the
        /// letters themselves left alone - Slovak and Hungarian words carry accents and must keep
        /// them - with the first one raised.
        /// </summary>
        public static string Clean(string? name)
        {
            var b = new StringBuilder();
            var gap = false;
            foreach (var ch in (name ?? "").Trim())
            {
                if (char.IsWhiteSpace(ch))
                {
                    // Any run of whitespace becomes one space, and only between letters: "ján
                    // z\tHronu" becomes "ján z Hronu".
                    gap = b.Length > 0;
                    continue;
                }
                if (gap)
                {
                    b.Append(' ');
                }
                gap = false;
                b.Append(ch);
            }
            if (b.Length > 0)
            {
                // Only the first character is raised. "ján z hronu" becomes "Ján z hronu".
                b[0] = char.ToUpperInvariant(b[0]);
            }
            return b.ToString();
        }

        /// <summary>
        /// Why a typed name is refused - null where it is fine: its length, letters and spaces only,
        /// a given name and a byname (two to four words), no babble and no foul word.
        /// </summary>
        public static string? Problem(string? name)
        {
            var n = name ?? "";
            // Length is counted in UTF-16 chars, so "Ján z Hronu" is 11.
            if (n.Length < Least || n.Length > Most)
            {
                return "A name of " + Least + " to " + Most + " letters.";
            }
            foreach (var ch in n)
            {
                // Only the plain space is allowed. Clean turns other whitespace into it, so a name
                // not cleaned first may be refused here.
                if (ch != ' ' && !CharacterName.Letter(ch))
                {
                    return "Letters and spaces only.";
                }
            }
            // A given name and the byname that goes with it.
            var words = n.Split(' ');
            if (words.Length < 2)
            {
                return "Add a byname after the given name.";
            }
            if (words.Length > MostWords)
            {
                return "A given name and one byname.";
            }
            if (Babble(n))
            {
                return "That is no name.";
            }
            if (Fouled(n))
            {
                return "That name is not allowed.";
            }
            return null;
        }

        /// <summary>Three of a kind in a row - "aaa", "azzz": a name nobody keeps saying.</summary>
        static bool Babble(string name)
        {
            // Runs are looked for on the Key form, so characters that Key makes equal count as the
            // same.
            var key = CharacterName.Key(name);
            for (var i = 2; i < key.Length; i++)
            {
                if (key[i] == key[i - 1] && key[i] == key[i - 2])
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Words no name may hold.</summary>
        static readonly string[] Foul =
        {
            // English.
            "fuck", "shit", "cunt", "nigger", "nigga", "faggot", "whore", "bitch", "penis", "vagina",
            "hitler", "admin", "moderator",
            // Slovak, and Hungarian.
            "kurva", "kokot", "picus", "chuj", "zmrd", "jebat", "jebem", "debil", "kretén", "negr",
            "buzerant", "picsa", "bazmeg", "kurvany",
            // German.
            "scheisse", "fotze", "wichser", "schwuchtel", "arschloch",
            "rape", "nazi", "slut", "dick", "cock",
            "pica", "jeb", "fasz", "geci", "buzi", "hure", "anal", "porn", "sex",
        };

        /// <summary>Whether a name holds a foul word, compared by <see cref="CharacterName.Key"/>.</summary>
        static bool Fouled(string name)
        {
            var key = CharacterName.Key(name);
            var words = new HashSet<string>();
            foreach (var word in name.Split(' '))
            {
                words.Add(CharacterName.Key(word));
            }
            foreach (var bad in Foul)
            {
                // Each foul word goes through Key as the name does, so both are compared in the
                // same form.
                var foul = CharacterName.Key(bad);
                // Short words must be a whole word of the name, so they do not match inside
                // harmless longer words; longer ones count anywhere in the name.
                if (foul.Length <= 4 ? words.Contains(foul) : key.Contains(foul))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
