using System;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace Modding.Bench.Changes
{
    /// <summary>One entry of a <see cref="PatchSheet"/>.</summary>
    public readonly struct PatchEntry
    {
        public readonly PatchSheet Sheet;

        /// <summary>The entry's body.</summary>
        public readonly JObject Body;

        /// <summary>
        /// Nothing ties the body to the sheet: Index looks it up on every call, giving -1 and a
        /// label of "#0" once it is gone, and it throws when there is no sheet.
        /// </summary>
        public PatchEntry(PatchSheet sheet, JObject body)
        {
            Sheet = sheet;
            Body = body;
        }

        /// <summary>Where the entry is in its sheet, found by identity.</summary>
        public int Index => Sheet.Entries.IndexOf(Body);

        /// <summary>The sheet's file (or "patches" for the inline sheet) and the entry's 1-based
        /// position in it.</summary>
        public string Label => $"{(Sheet.Inline ? "patches" : Sheet.File)} #{(Index + 1).ToString(CultureInfo.InvariantCulture)}";

        /// <summary>True when the entry has no body.</summary>
        public bool IsNull => Body == null;
    }
}
