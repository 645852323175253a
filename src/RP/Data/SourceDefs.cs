/*
 * Reads the lists of what world objects may yield into ordinal, case-sensitive sets and a table of
 * drop lists, and All lists every name for the loader to check against the build.
 */
using System.Collections.Generic; using Newtonsoft.Json.Linq; using RP.Util;
namespace RP.Data
{
    /// What world objects may pay out: trees, animal products, drop
    /// tables and money.
    public sealed class SourceDefs
    {
        public readonly HashSet<string> Trees = new HashSet<string>(System.StringComparer.Ordinal);
        public readonly HashSet<string> AnimalProducts = new HashSet<string>(System.StringComparer.Ordinal);
        public readonly Dictionary<string, List<string>> Drops = new Dictionary<string, List<string>>(System.StringComparer.Ordinal);
        public readonly HashSet<string> Money = new HashSet<string>(System.StringComparer.Ordinal);

        /// <summary>
        /// Convenience overload that parses the text and then uses the object version.
        /// </summary>
        public static SourceDefs Parse(string json) { return Parse(JObject.Parse(json)); }

        public static SourceDefs Parse(JObject o)
        {
            SourceDefs d = new SourceDefs();
            // Tree and animal product names sit under an "items" array inside their own objects,
            // while money is a top-level array.
            foreach (string s in Js.Strings(o["trees"], "items")) d.Trees.Add(s);
            foreach (string s in Js.Strings(o["animalProducts"], "items")) d.AnimalProducts.Add(s);
            // Each drop table is converted to a list of strings; a table with the same name later
            // in the file overwrites an earlier one.
            foreach (KeyValuePair<string, JToken> e in Js.Obj(o["drops"], "tables")) d.Drops[e.Key] = e.Value.ToObject<List<string>>();
            foreach (string s in Js.Strings(o, "money")) d.Money.Add(s);
            return d;
        }

        /// Every name this file mentions, for the loader's check.
        public IEnumerable<string> All()
        { foreach (string s in Trees) yield return s; foreach (string s in AnimalProducts) yield return s; foreach (List<string> l in Drops.Values) foreach (string s in l) yield return s; foreach (string s in Money) yield return s; }
    }
}
