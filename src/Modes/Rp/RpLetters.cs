using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using RP.Items;

namespace Modes.Rp
{
    /// <summary>
    /// The letters a body is holding, written into their identity record so they can be returned when
    /// they come back.
    /// </summary>
    public static class RpLetters
    {
        /// <summary>The extension key.</summary>
        public const string Key = "letters";

        /// <summary>Serialises the letters in hand, or an empty array for an empty hand.</summary>
        public static JArray Write(IEnumerable<ItemStack> letters)
        {
            var array = new JArray();
            if (letters == null) { return array; }

            foreach (ItemStack head in letters)
            {
                ItemStack letter = head;
                // Empty stacks and entries without an id are never written.
                if (letter.Count <= 0 || string.IsNullOrEmpty(letter.Id)) { continue; }
                var entry = new JObject { ["id"] = letter.Id, ["n"] = letter.Count };
                // The tag is written only when set. A missing "t" reaches ItemTag.Parse as null on
                // reading.
                if (!letter.Tag.IsNone) { entry["t"] = letter.Tag.ToString(); }
                array.Add(entry);
            }
            return array;
        }

        /// <summary>The letters back out of a record, or none for a row that carries none.</summary>
        public static List<ItemStack> Read(Newtonsoft.Json.Linq.JToken data)
        {
            var letters = new List<ItemStack>();
            // Anything but an array, including null, gives an empty list.
            if (data is not JArray array) { return letters; }

            foreach (JToken head in array)
            {
                if (head is not JObject entry) { continue; }
                string id = (string)entry["id"];
                if (string.IsNullOrEmpty(id)) { continue; }

                // A missing or null "n" counts as zero, so the entry is skipped.
                int count = (int?)entry["n"] ?? 0;
                if (count <= 0) { continue; }

                ItemTag tag;
                // A tag that fails to parse drops the whole entry, not just its tag.
                try { tag = ItemTag.Parse((string)entry["t"]); }
                catch (System.FormatException) { continue; }

                // Counts are capped at 99, so a stored 150 comes back as 99.
                letters.Add(new ItemStack(id, System.Math.Min(count, 99), tag));
            }
            return letters;
        }
    }
}
