/*
 * Parses station layout JSON into a table of station types keyed by id, a list of placements and a
 * list of station-to-prop reuse pairs. Parse reads "types", "placed" and "reuse" in turn.
 * Placements and reuse pairs are stored as given, with no check that their station ids name a
 * parsed type. Has and Type then look types up by ordinal, case-sensitive id.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using RP.Util;

namespace RP.Crafting
{
/// <summary>One size/capacity per station - never per material.</summary>
public sealed class StationType
{
    public string Id;
    public string Name;
    public string NameSk;
    public double Width, Height;
    public int Capacity = 1;
    public bool Fee;
    public bool Load;
    public Tier Tier = Tier.Must;
}

/// <summary>
/// A station placed in some world. <see cref="Owner"/> is "village" unless the layout names another owner.
/// </summary>
public sealed class StationPlacement
{
    public string StationId;
    public double X, Y;
    public string Facing;
    public string Owner = "village";
}

/// <summary>Station layout parsed once.</summary>
public sealed class StationDefs
{
    public IReadOnlyDictionary<string, StationType> Types => _types;

    readonly Dictionary<string, StationType> _types = new Dictionary<string, StationType>(StringComparer.Ordinal);
    public readonly List<StationPlacement> Placed = new List<StationPlacement>();
    public readonly List<(string stationId, string prop)> Reuse = new List<(string, string)>();

    public static StationDefs Parse(string json) { return Parse(JObject.Parse(json)); }

    public static StationDefs Parse(JObject o)
    {
        var d = new StationDefs();
        foreach (var kv in Js.Obj(o, "types"))
        {
            // Capacity is clamped to at least 1, so 0 or -3 in the data becomes 1. Tier is Must
            // when absent or "MUST", Later for "LATER", and Should for any other text.
            var t = new StationType
            {
                Id = kv.Key, Name = Js.Str(kv.Value, "name", kv.Key), NameSk = Js.Str(kv.Value, "nameSk"),
                Capacity = Math.Max(1, Js.Int(kv.Value, "capacity", 1)),
                Fee = Js.Bool(kv.Value, "fee"), Load = Js.Bool(kv.Value, "load"),
                Tier = Js.Str(kv.Value, "tier", "MUST") == "MUST" ? Tier.Must
                    : Js.Str(kv.Value, "tier") == "LATER" ? Tier.Later : Tier.Should,
            };
            // Size is read only from an array of at least two numbers; otherwise Width and Height
            // stay 0.
            if (kv.Value["size"] is JArray s && s.Count >= 2) { t.Width = (double)s[0]; t.Height = (double)s[1]; }
            d._types[t.Id] = t;
        }
        // Owner falls back to "village" when the entry gives none.
        foreach (var t in Js.Arr(o, "placed"))
            d.Placed.Add(new StationPlacement
            {
                StationId = Js.Str(t, "stationId"), X = Js.Dbl(t, "x"), Y = Js.Dbl(t, "y"),
                Facing = Js.Str(t, "facing"), Owner = Js.Str(t, "owner", "village"),
            });
        foreach (var t in Js.Arr(o, "reuse"))
            d.Reuse.Add((Js.Str(t, "stationId"), Js.Str(t, "prop")));
        return d;
    }

    /// <summary>
    /// Both lookups treat a null id as unknown instead of throwing, returning false or null.
    /// </summary>
    public bool Has(string id) => id != null && _types.ContainsKey(id);

    public StationType Type(string id) => id != null && _types.TryGetValue(id, out var t) ? t : null;
}
}
