using Core;
using static Core.Enums;
using Player;
using UnityEngine;

namespace Games
{
    /// <summary>
    /// Money in the game's own units. There is no separate currency: these are
    /// real <see cref="ItemData"/> of type <see cref="ItemType.Coin"/> -
    /// Florin 100, Groschen 4, Denar 1 (ItemData.Price) - so a coin is an item
    /// in a bag like any other, and a sum is the total value of the coins.
    ///
    /// Every call takes an optional <see cref="CharacterInventory"/>; absent
    /// means the solo purse (<see cref="CharacterInventory.Instance"/>). What
    /// can't be paid out in coin items for the solo purse is kept in
    /// <see cref="Loose"/> and counted with it.
    /// </summary>
    public static class Money
    {
        /// <summary>The solo purse's value that couldn't be given as coin items yet.</summary>
        public static int Loose;

        /// <summary>
        /// Each warning is logged once per session, and StartOver resets both flags.
        /// </summary>
        private static bool _warned;
        private static bool _unnamed;

        /// <summary>Coin item names and their worth in denars, largest first.</summary>
        public static readonly (string Item, int Value)[] Coins =
        {
            ("Florin", 100),
            ("Groschen", 4),
            ("Denar", 1),
        };

        /// <summary>
        /// These must match the Coins table. GroschenToFlorin is 25. Number and Cislo also use
        /// Florin as the number 100.
        /// </summary>
        public const int Denar = 1, Groschen = 4, Florin = 100;
        public const int GroschenToFlorin = Florin / Groschen;

        // Statics outlive a play session when domain reload is off: clear them
        // before the next one.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        public static void StartOver()
        {
            Loose = 0;
            _warned = false;
            _unnamed = false;
        }

        /// <summary>The coin of the given denomination, or null if the catalog doesn't have it.</summary>
        public static ItemData Coin(int i)
        {
            if (i < 0 || i >= Coins.Length)
            {
                return null;
            }

            // Catalog keys are "item/" plus the coin name.
            return Saving.Content.Item("item/" + Coins[i].Item);
        }

        public static bool IsCoin(ItemData item) => item != null && item.ItemType == ItemType.Coin;

        /// <summary>
        /// Non-coins and negative prices count as zero.
        /// </summary>
        public static int Worth(ItemData item) => IsCoin(item) ? Mathf.Max(0, item.Price) : 0;

        /// <summary>The bag a caller named, the solo purse when it named none. On a dedicated server that fallback warns, once.</summary>
        private static CharacterInventory Bag(CharacterInventory bag)
        {
            if (bag != null)
            {
                return bag;
            }

            if (Net.Authority.Dedicated && !_unnamed)
            {
                _unnamed = true;
                Debug.LogWarning("[money] a purse without its bag on a dedicated server: pass the actor's own bag (CharacterInventory.Of(actor))");
            }

            return CharacterInventory.Instance;
        }

        /// <summary>Whether the bag is the solo purse, the only bag <see cref="Loose"/> belongs to.</summary>
        private static bool Players(CharacterInventory bag) => bag != null && bag == CharacterInventory.Instance;

        /// <summary>The bag's value, in denars. <paramref name="bag"/> left null is the solo purse.</summary>
        public static int Total(CharacterInventory bag = null)
        {
            bag = Bag(bag);
            // Without any solo purse, only Loose is left to count.
            if (bag == null)
            {
                return Loose;
            }

            // Summed as a long and capped at int.MaxValue so that large stacks can't wrap.
            long total = Players(bag) ? Loose : 0;
            for (int i = 0; i < bag.ItemsCount(); i++)
            {
                total += (long)Worth(bag.ItemAt(i)) * bag.CountAt(i);
            }

            return (int)System.Math.Min(total, int.MaxValue);
        }

        /// <summary>How many coin <i>pieces</i> the bag holds, whatever their denominations.</summary>
        public static int Pieces(CharacterInventory bag = null)
        {
            bag = Bag(bag);
            int n = 0;
            for (int i = 0; bag != null && i < bag.ItemsCount(); i++)
            {
                if (IsCoin(bag.ItemAt(i)))
                {
                    n += (int)bag.CountAt(i);
                }
            }

            return n;
        }

        /// <summary>Whether the bag holds at least that many denars in total. <paramref name="bag"/> null is the solo purse.</summary>
        public static bool CanAfford(int denars, CharacterInventory bag = null) => denars <= 0 || Total(bag) >= denars;

        /// <summary>Gives that many denars as coins, largest first; what no coin item can carry stays <see cref="Loose"/> for the solo purse.</summary>
        public static void Give(int denars, CharacterInventory bag = null)
        {
            bag = Bag(bag);
            // Loose is folded in only while the denar coin exists, the one coin that can carry any
            // remainder.
            if (Players(bag) && Loose > 0 && Coin(Coins.Length - 1) != null)
            {
                denars += Loose;
                Loose = 0;
            }

            if (denars <= 0)
            {
                return;
            }

            // Greedy, largest first: 250 gives 2 florins, 12 groschen and 2 denars. A denomination
            // that is missing or can't be added leaves its value to the smaller coins.
            for (int i = 0; i < Coins.Length && bag != null; i++)
            {
                ItemData coin = Coin(i);
                int count = coin != null ? denars / Coins[i].Value : 0;
                if (count > 0 && bag.AddItem(coin, (uint)count).Item1)
                {
                    denars -= count * Coins[i].Value;
                }
            }

            if (denars <= 0)
            {
                return;
            }

            if (!_warned)
            {
                _warned = true;
                Debug.LogWarning("[Money] no coin items yet - sync the Dialogue Studio's items. " + (bag == null || Players(bag) ? "Kept loose for now." : "Lost."));
            }

            // Only the solo purse keeps an unpaid remainder; for any other bag it is dropped.
            if (bag == null || Players(bag))
            {
                Loose += denars;
            }
        }

        /// <summary>Gives that many pieces of one denomination, or their value if the coin can't be added.</summary>
        public static void Give(int coin, int pieces, CharacterInventory bag = null)
        {
            if (pieces <= 0 || coin < 0 || coin >= Coins.Length)
            {
                return;
            }

            bag = Bag(bag);
            ItemData item = Coin(coin);
            // Falls back to giving the same value in denars, which may split into other coins or
            // into Loose.
            if (item == null || bag == null || !bag.AddItem(item, (uint)pieces).Item1)
            {
                Give(pieces * Coins[coin].Value, bag);
            }
        }

        /// <summary>Takes that many denars from the bag, largest coins first, giving change back in coins. With <paramref name="to"/> set, the coins taken go there. False, with nothing taken, if the bag can't cover it.</summary>
        public static bool Pay(int denars, CharacterInventory bag = null, CharacterInventory to = null)
        {
            bag = Bag(bag);
            if (denars <= 0)
            {
                return true;
            }

            // Because the total is checked first, a failed payment takes nothing.
            if (Total(bag) < denars)
            {
                return false;
            }

            // With no bag at all, the purse is only Loose.
            if (bag == null)
            {
                Loose -= denars;
                return true;
            }

            // Loose is spent first. With a recipient, it is handed on as newly given coins rather
            // than moved items.
            if (Players(bag) && Loose > 0)
            {
                int pay = Mathf.Min(Loose, denars);
                Loose -= pay;
                denars -= pay;
                if (to != null)
                {
                    Give(pay, to);
                }

                if (denars <= 0)
                {
                    return true;
                }
            }

            var stacks = new System.Collections.Generic.List<(ItemData Item, int Value, int Count)>();
            for (int i = 0; i < bag.ItemsCount(); i++)
            {
                int value = Worth(bag.ItemAt(i));
                if (value <= 0)
                {
                    continue;
                }

                stacks.Add((bag.ItemAt(i), value, (int)bag.CountAt(i)));
            }

            // Largest value first for the greedy pass.
            stacks.Sort((a, b) => b.Value.CompareTo(a.Value));

            // Largest first; a remainder is covered by one coin worth the whole
            // sum if there is one, else by one more piece of the smallest stack
            // that still has one, the change going back below.
            int[] take = new int[stacks.Count];
            int left = denars;
            for (int i = 0; i < stacks.Count; i++)
            {
                take[i] = Mathf.Min(stacks[i].Count, left / stacks[i].Value);
                left -= take[i] * stacks[i].Value;
            }

            // Paying 6 from one groschen and one florin: the greedy pass takes the groschen with 2
            // left, then the florin alone replaces it and 94 comes back as change. From three
            // groschen only, no coin reaches 6, so a second groschen is taken and 2 comes back.
            if (left > 0)
            {
                int smallest = -1;
                for (int i = 0; i < stacks.Count; i++)
                {
                    if (stacks[i].Value >= denars && (smallest < 0 || stacks[i].Value < stacks[smallest].Value))
                    {
                        smallest = i;
                    }
                }

                if (smallest >= 0)
                {
                    // A single coin worth the whole sum replaces the greedy picks.
                    System.Array.Clear(take, 0, take.Length);
                    take[smallest] = 1;
                }
                else
                {
                    // Goes from the smallest value up, skipping stacks already used up.
                    for (int i = stacks.Count - 1; i >= 0; i--)
                    {
                        if (take[i] >= stacks[i].Count)
                        {
                            continue;
                        }

                        take[i]++;
                        break;
                    }
                }
            }

            int paid = 0;
            for (int i = 0; i < stacks.Count; i++)
            {
                if (take[i] <= 0)
                {
                    continue;
                }

                bag.RemoveItem(stacks[i].Item, (uint)take[i]);
                paid += take[i] * stacks[i].Value;
                if (to != null)
                {
                    to.AddItem(stacks[i].Item, (uint)take[i]);
                }
            }

            // Change goes back to the payer as coins, or into Loose for the solo purse.
            if (paid > denars)
            {
                Give(paid - denars, bag);
            }

            return true;
        }

        /// <summary>Pays as much of <paramref name="denars"/> as the bag holds; returns what was paid.</summary>
        public static int PayUpTo(int denars, CharacterInventory bag = null, CharacterInventory to = null)
        {
            // Clamped to zero and to what the bag holds; 0 is returned if the payment fails.
            int amount = Mathf.Min(Mathf.Max(0, denars), Total(bag));
            return Pay(amount, bag, to) ? amount : 0;
        }

        /// <summary>Quantizes a denar count into (florins, groschen, denars) - each level whole, the remainder carried down.</summary>
        public static (int Florins, int Groschen, int Denars) Split(int denars)
        {
            denars = System.Math.Max(0, denars);
            // 250 splits into (2, 12, 2).
            return (denars / Florin, denars % Florin / Groschen, denars % Groschen);
        }

        /// <summary>The compact form for lists and displays, e.g. "1 fl 20 gr".</summary>
        public static string Short(int denars)
        {
            if (denars <= 0)
            {
                // Zero and negative sums print as zero.
                return Loc.IsEnglish ? "0 d" : "0 den";
            }

            (int Florins, int Groschen, int Denars) split = Split(denars);
            int florins = split.Florins, groschen = split.Groschen, den = split.Denars;
            // Florins read "fl" in English and "zl" otherwise.
            string fl = Loc.IsEnglish ? "fl" : "zl", den_ = Loc.IsEnglish ? "d" : "den";
            string s = florins > 0 ? $"{florins} {fl}" : "";
            if (groschen > 0)
            {
                s += (s.Length > 0 ? " " : "") + $"{groschen} gr";
            }

            if (den > 0)
            {
                s += (s.Length > 0 ? " " : "") + $"{den} {den_}";
            }

            return s;
        }

        /// <summary>"eighty denars" in words; the Slovak build gets <see cref="Slovak"/>.</summary>
        public static string Words(int denars)
        {
            if (!Loc.IsEnglish)
            {
                return Slovak(denars);
            }

            if (denars <= 0)
            {
                return "nothing";
            }

            (int Florins, int Groschen, int Denars) split = Split(denars);
            int florins = split.Florins, groschen = split.Groschen, den = split.Denars;
            var parts = new System.Collections.Generic.List<string>(3);
            if (florins > 0)
            {
                parts.Add(florins == 1 ? "a florin" : $"{Number(florins)} florins");
            }

            if (groschen > 0)
            {
                parts.Add(groschen == 1 ? "a groschen" : $"{Number(groschen)} groschen");
            }

            if (den > 0)
            {
                parts.Add(den == 1 ? "a denar" : $"{Number(den)} denars");
            }

            // A single part is returned as it is; otherwise commas and a final joiner give "two
            // florins, twelve groschen and two denars".
            return Join(parts, ", ", " and ");
        }

        private static string Join(System.Collections.Generic.List<string> parts, string comma, string and) =>
            parts.Count == 1 ? parts[0] : string.Join(comma, parts.GetRange(0, parts.Count - 1)) + and + parts[^1];

        /// <summary>An English cardinal, in words.</summary>
        public static string Number(int n)
        {
            if (n < 0)
            {
                return "minus " + Number(-n);
            }

            if (n < 20)
            {
                // Ones[0] is "nothing", so Number(0) says "nothing".
                return Ones[n];
            }

            // Florin stands for the number 100 throughout this method.
            if (n < Florin)
            {
                return n % 10 == 0 ? Tens[n / 10] : Tens[n / 10] + "-" + Ones[n % 10];
            }

            if (n < 1000)
            {
                return n % Florin == 0 ? Ones[n / Florin] + " hundred" : Ones[n / Florin] + " hundred and " + Number(n % Florin);
            }

            // 1250 gives "one thousand two hundred and fifty".
            return n % 1000 == 0 ? Number(n / 1000) + " thousand" : Number(n / 1000) + " thousand " + Number(n % 1000);
        }

        private static readonly string[] Ones =
        {
            "nothing", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten", "eleven", "twelve", "thirteen", "fourteen",
            "fifteen", "sixteen", "seventeen", "eighteen", "nineteen",
        };
        private static readonly string[] Tens =
        {
            "", "", "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety",
        };

        /// <summary>The same in Slovak words, each noun in its plural form.</summary>
        private static string Slovak(int denars)
        {
            if (denars <= 0)
            {
                return "nič";
            }

            (int Florins, int Groschen, int Denars) split = Split(denars);
            int florins = split.Florins, groschen = split.Groschen, den = split.Denars;
            var parts = new System.Collections.Generic.List<string>(3);
            if (florins > 0)
            {
                parts.Add(Cislo(florins) + " " + Form(florins, "zlatý", "zlaté", "zlatých"));
            }

            if (groschen > 0)
            {
                parts.Add(Cislo(groschen) + " " + Form(groschen, "groš", "groše", "grošov"));
            }

            if (den > 0)
            {
                parts.Add(Cislo(den) + " " + Form(den, "denár", "denáre", "denárov"));
            }

            return Join(parts, ", ", " a ");
        }

        /// <summary>
        /// Slovak count forms: 1, 2 to 4, and 5 or more.
        /// </summary>
        private static string Form(int n, string one, string few, string many) =>
            n == 1 ? one : n is >= 2 and <= 4 ? few : many;

        private static readonly string[] Jednotky =
        {
            "nula", "jeden", "dva", "tri", "štyri", "päť", "šesť", "sedem", "osem", "deväť", "desať", "jedenásť", "dvanásť", "trinásť",
            "štrnásť", "pätnásť", "šestnásť", "sedemnásť", "osemnásť", "devätnásť",
        };
        private static readonly string[] Desiatky =
        {
            "", "", "dvadsať", "tridsať", "štyridsať", "päťdesiat", "šesťdesiat", "sedemdesiat", "osemdesiat", "deväťdesiat",
        };
        private static readonly string[] Stovky =
        {
            "", "sto", "dvesto", "tristo", "štyristo", "päťsto", "šesťsto", "sedemsto", "osemsto", "deväťsto",
        };

        /// <summary>A Slovak cardinal, in words.</summary>
        public static string Cislo(int n)
        {
            if (n < 0)
            {
                return "mínus " + Cislo(-n);
            }

            if (n < Florin)
            {
                // Tens and units join without a space: 25 is "dvadsaťpäť".
                return n < 20 ? Jednotky[n] : Desiatky[n / 10] + (n % 10 == 0 ? "" : Jednotky[n % 10]);
            }

            if (n < 1000)
            {
                // 250 gives "dvestopäťdesiat".
                return Stovky[n / Florin] + (n % Florin == 0 ? "" : Cislo(n % Florin));
            }

            int thousands = n / 1000;
            // One and two thousand have their own forms; larger counts put the count in front.
            string head = thousands switch { 1 => "tisíc", 2 => "dvetisíc", _ => Cislo(thousands) + "tisíc" };

            return n % 1000 == 0 ? head : head + " " + Cislo(n % 1000);
        }
    }
}
