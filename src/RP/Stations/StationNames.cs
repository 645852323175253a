using System.Collections.Generic;
using RP.Crafting;
using RP.Data;
using RP.Items;
using RP.Skills;

namespace RP.Stations
{
    /// <summary>
    /// The world's data as the names a player reads: ids in, words out,
    /// falling back to the id spaced out when the data does not know it.
    /// </summary>
    public sealed class StationNames
    {
        readonly RpDataSet _data;

        /// <summary>
        /// data may be null. Every lookup then falls back to the spaced id, or to "" for a
        /// description.
        /// </summary>
        public StationNames(RpDataSet data) { _data = data; }

        public string Item(string id)
        {
            if (string.IsNullOrEmpty(id)) return "";
            var it = _data?.Items.Item(id);
            // An item with no English name shows its raw id, not spaced.
            if (it != null) return string.IsNullOrEmpty(it.NameEn) ? id : it.NameEn;
            var g = _data?.Items.GearOf(id);
            // Gear falls back from its English name to Name, then to the spaced id.
            if (g != null) return string.IsNullOrEmpty(g.NameEn) ? (string.IsNullOrEmpty(g.Name) ? Spaced(id) : g.Name) : g.NameEn;
            return Spaced(id);
        }

        public string Station(string type) => _data?.Stations.Type(type)?.Name ?? Spaced(type ?? "");

        public string Description(string id) => _data?.Items.Item(id)?.DescriptionEn ?? "";

        public string Trader(string id) => _data?.Traders.Get(id)?.NameEn ?? Spaced(id ?? "");

        public static string Skill(SkillId s) => s.ToString();

        /// <summary>PascalCase or an item id, as the words a player reads.</summary>
        public static string Spaced(string id)
        {
            if (string.IsNullOrEmpty(id)) return "";
            var b = new System.Text.StringBuilder(id.Length + 4);
            for (int n = 0; n < id.Length; n++)
            {
                char c = id[n];
                // A space goes before a capital that follows a non-capital, and that capital is
                // lowered, so "IronIngot" reads "Iron ingot". Runs of capitals stay whole.
                if (n > 0 && char.IsUpper(c) && !char.IsUpper(id[n - 1]))
                {
                    b.Append(' ');
                    b.Append(char.ToLowerInvariant(c));
                }
                else b.Append(c);
            }
            return b.ToString();
        }

        /// <summary>A recipe's name: its first result, else its id.</summary>
        public string Recipe(Recipe r) => r == null ? "" : r.Out.Count > 0 ? Item(r.Out[0].Id)
            : string.IsNullOrEmpty(r.Result) ? Spaced(r.Id) : Item(r.Result);

        /// <summary>Item ids joined: "A or B or C".</summary>
        public string Options(List<string> options)
        {
            // A null list throws; an empty one gives "".
            var parts = new List<string>(options.Count);
            foreach (var o in options) parts.Add(Item(o));
            return string.Join(" or ", parts);
        }
    }
}
