using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using RP.Skills;
using RP.Util;

namespace RP.Crafting
{
/// <summary>
/// One input slot on a recipe. Any of Options works, in the listed order.
/// </summary>
public sealed class Ingredient
{
    /// <summary>Item ids, in preference order. A lone id is normalized to one option.</summary>
    public List<string> Options = new List<string>();
    public int Count;

    public override string ToString() => string.Join("|", Options) + "x" + Count;
}

/// <summary>An item plus how many of it.</summary>
public struct ItemCount
{
    public string Id;
    public int Count;

    public ItemCount(string id, int count) { Id = id; Count = count; }
}

/// <summary>
/// A byproduct that only sometimes comes out. Chance is the probability per use;
/// it is 1 when the recipe does not give one.
/// </summary>
public struct Byproduct
{
    public string Id;
    public int Count;
    public double Chance;

    public Byproduct(string id, int count, double chance) { Id = id; Count = count; Chance = chance; }
}

/// <summary>
/// A process that has to be tended every so many reps, and what a missed tending costs.
/// </summary>
public sealed class TendRule
{
    public int Every;
    public int Window;
    /// <summary>XP to the tender.</summary>
    public int Xp;
    /// <summary>Taken when a piece is not tended.</summary>
    public List<ItemCount> MissLoss = new List<ItemCount>();
    /// <summary>Given instead.</summary>
    public List<ItemCount> MissGain = new List<ItemCount>();
    /// <summary>Anyone may do the tending.</summary>
    public bool Anyone = true;
}

/// <summary>
/// A named place in a process; a trailing '?' on its key marks it optional.
/// </summary>
public sealed class Slot
{
    public string Name;
    public List<string> Options = new List<string>();
    /// <summary>
    /// Optional slots never block the recipe.
    /// </summary>
    public bool Optional;
}

/// <summary>
/// One atomic process.
/// </summary>
public sealed class Recipe
{
    public string Id;
    public RecipeKind Kind = RecipeKind.Craft;

    /// <summary>
    /// The skill that runs the process.
    /// </summary>
    public SkillId? Skill;
    public string SkillName;
    /// <summary>Minimum skill to perform it at all.</summary>
    public int MinSkill;
    public int Xp;
    /// <summary>
    /// Stations the recipe runs at; any of them will do.
    /// </summary>
    public List<string> Stations = new List<string>();
    public List<Ingredient> In = new List<Ingredient>();
    /// <summary>Fixed inputs - worn, not consumed. The hammer, the lye basket, the pick.</summary>
    public List<string> Tools = new List<string>();
    public List<ItemCount> Out = new List<ItemCount>();
    public List<Byproduct> By = new List<Byproduct>();
    public List<ItemCount> Fail = new List<ItemCount>();
    public string Result;
    /// <summary>Mini-game kind for quality = minigame; null for the skill rule and for none.</summary>
    public string Minigame;
    /// <summary>Which mini-game the step after this one runs.</summary>
    public string MinigameNext;
    /// <summary>
    /// Work the process takes.
    /// </summary>
    public double Work;
    /// <summary>Work banked passively on the item.</summary>
    public double Passive;
    public QualityMode Quality;
    /// <summary>steel_option recipes lift the cap to 100 only when a steel tool is used.</summary>
    public bool SteelOption;
    /// <summary>qCap caps quality below the skill formula.</summary>
    public int? QualityCapOverride;
    public bool Harden;
    public bool Gear;
    public bool Noble;
    public string Material;
    public List<Slot> Slots = new List<Slot>();
    public int MaxWorkers = 1;

    /// <summary>needsNearby: a station that must be in the world within Range.</summary>
    public string NearbyStation;
    public double NearbyRange;
    public string TargetText;
    /// <summary>Item ids when the target is a list.</summary>
    public List<string> Target = new List<string>();

    /// <summary>
    /// The effect's quality cap bonus. 0 for everything else.
    /// </summary>
    public int QCapAdd;

    public TendRule Tend;
    public string Template;
    public int TextTitleMax;
    public int TextBodyMax;
    public int MaxPerOwner;

    public Tier Tier = Tier.Must;

    public bool Enabled = true;

    /// <summary>
    /// Why the recipe was disabled.
    /// </summary>
    public string DisabledReason;

    /// <summary>True when no mini-game is set.</summary>
    public bool IsTimed => Minigame == null;
    public bool HasPassive => Passive > 0;

    /// <summary>
    /// Only plain crafts take the value test.
    /// </summary>
    public bool IsExemptFromValueTest => Kind != RecipeKind.Craft;

    /// <summary>
    /// The lower of the skill rule's cap and the recipe's own cap.
    /// </summary>
    public int QualityCapFor(int skillLevel, bool steel)
    {
        int rule = SkillRules.QualityCap(skillLevel);
        // With steel on a steelOption recipe the recipe cap becomes 100 and qCap is ignored;
        // otherwise qCap applies, or 100 when it is absent. The skill rule's cap still bounds
        // both. Example: rule cap 70 and qCap 50 give 50, or 70 with steel on a steelOption
        // recipe.
        int per = steel && SteelOption ? 100 : (QualityCapOverride ?? 100);
        return Math.Min(rule, per);
    }

    public override string ToString() => Id;
}

/// <summary>Something usable where another is asked for, with its own difficulty multiplier.</summary>
public sealed class Substitute
{
    public string Item;
    public string With;
    /// <summary>Work multiplier.</summary>
    public int Ratio = 1;
    /// <summary>Empty means anywhere the recipe already applies.</summary>
    public List<string> Stations = new List<string>();
}

/// <summary>
/// The recipe law parsed and indexed. Build it once after item and station definitions;
/// Prune() then drops or disables entries that reference things that do not exist yet, logging each.
/// </summary>
public sealed class RecipeBook
{
    public double ValueMinRatio { get; private set; } = 1.1;
    public double SkillQualityMin { get; private set; } = 0.8;
    public double SkillQualityMax { get; private set; } = 1.0;

    public IReadOnlyList<Recipe> All => _recipes;
    public IReadOnlyDictionary<string, List<string>> ToolTags => _toolTags;
    public IReadOnlyDictionary<string, double> ToolUseChance => _toolUse;
    public IReadOnlyList<Substitute> Substitutes => _subs;
    public IReadOnlyList<string> Duplicates => _duplicates;

    public static RecipeBook Parse(string json) { return Parse(JObject.Parse(json)); }

    public static RecipeBook Parse(JObject root)
    {
        var book = new RecipeBook();
        foreach (var kv in Js.Obj(root, "toolTags"))
            book._toolTags[kv.Key] = (kv.Value as JArray)?.ToObject<List<string>>() ?? new List<string>();
        foreach (var kv in Js.Obj(root, "toolUseChance"))
            book._toolUse[kv.Key] = (double)kv.Value;
        foreach (var t in Js.Arr(root, "substitutes"))
            book._subs.Add(new Substitute
            {
                Item = Js.Str(t, "item"), With = Js.Str(t, "with"),
                Ratio = Math.Max(1, Js.Int(t, "ratio", 1)), Stations = Js.Strings(t, "stations"),
            });
        foreach (var kv in Js.Obj(root, "minigameMinSeconds"))
            if (kv.Value.Type == JTokenType.Float || kv.Value.Type == JTokenType.Integer)
                book._mgMin.Add((kv.Key, (double)kv.Value));
        // Longest key first, so a longer key is not caught by a shorter prefix.
        book._mgMin.Sort((x, y) => y.key.Length.CompareTo(x.key.Length));
        book.ValueMinRatio = Js.Dbl(root["valueTest"], "minRatio", 1.1);
        book.SkillQualityMin = Js.Dbl(root["skillQuality"], "min", 0.8);
        book.SkillQualityMax = Js.Dbl(root["skillQuality"], "max", 1.0);
        foreach (var t in Js.Arr(root, "recipes"))
        {
            var r = ParseRecipe(t);
            if (r == null) continue;
            // The first recipe with an id wins; later ones are only listed in Duplicates and are
            // never indexed or returned by Get.
            if (book._byId.ContainsKey(r.Id)) { book._duplicates.Add(r.Id); continue; }
            book._recipes.Add(r);
            book._byId[r.Id] = r;
        }
        book.Reindex();
        return book;
    }

    static List<ItemCount> Counts(JToken t, string key)
    {
        var list = new List<ItemCount>();
        foreach (var x in Js.Arr(t, key)) if (x is JArray a && a.Count >= 2) list.Add(new ItemCount((string)a[0], (int)a[1]));
        return list;
    }

    /// <summary>Parse one recipe object; null when it has no id.</summary>
    public static Recipe ParseRecipe(JToken t)
    {
        string id = Js.Str(t, "id");
        // A recipe without an id is dropped here and Parse skips it without any log.
        if (string.IsNullOrEmpty(id)) return null;
        var r = new Recipe
        {
            Id = id,
            Kind = Enum.TryParse(Js.Str(t, "kind", "craft"), true, out RecipeKind k) ? k : RecipeKind.Craft,
            Stations = Js.Alternatives(Js.Str(t, "st")),
            MinSkill = Js.Int(t, "min"), Xp = Js.Int(t, "xp"),
            Tools = Js.Strings(t, "tools"),
            Out = Counts(t, "out"), Fail = Counts(t, "fail"),
            Result = Js.Str(t, "result"),
            Minigame = Js.Str(t, "mg"), MinigameNext = Js.Str(t, "mgNext"),
            Work = Js.Dbl(t, "work"), Passive = Js.Dbl(t, "passive"),
            QualityCapOverride = Js.IntOrNull(t, "qCap"),
            Harden = Js.Bool(t, "harden"), SteelOption = Js.Bool(t, "steelOption"),
            Gear = Js.Bool(t, "gear"), Noble = Js.Bool(t, "noble"), Material = Js.Str(t, "material"),
            Template = Js.Str(t, "template"),
            MaxWorkers = Math.Max(1, Js.Int(t, "maxWorkers", 1)),
            MaxPerOwner = Math.Max(0, Js.Int(t, "maxPerOwner")),
        };
        // SkillName is kept as written even when it does not parse, in which case Skill stays
        // null.
        r.SkillName = Js.Str(t, "sk", "none");
        if (SkillRules.TryParse(r.SkillName, out SkillId sk)) r.Skill = sk;
        // The quality names are case-sensitive; anything else, including a wrong case, means None.
        r.Quality = Js.Str(t, "q", "none") switch
        {
            "skill" => QualityMode.Skill, "minigame" => QualityMode.Minigame,
            "inherit" => QualityMode.Inherit, _ => QualityMode.None,
        };
        // The tier names are case-sensitive, and an unknown tier counts as Must. StationDefs
        // treats unknown tiers differently.
        r.Tier = Js.Str(t, "tier", "MUST") switch { "SHOULD" => Tier.Should, "LATER" => Tier.Later, _ => Tier.Must };
        foreach (var x in Js.Arr(t, "in"))
            if (x is JArray a && a.Count >= 2)
                r.In.Add(new Ingredient { Options = Js.Alternatives((string)a[0]), Count = (int)a[1] });
        foreach (var x in Js.Arr(t, "by"))
            if (x is JArray a && a.Count >= 2)
                r.By.Add(new Byproduct((string)a[0], (int)a[1], a.Count > 2 ? (double)a[2] : 1.0));
        foreach (var kv in Js.Obj(t, "slots"))
        {
            // The '?' is stripped from Name, so optional and required slots are looked up by the
            // same name.
            bool opt = kv.Key.EndsWith("?", StringComparison.Ordinal);
            r.Slots.Add(new Slot
            {
                Name = opt ? kv.Key.Substring(0, kv.Key.Length - 1) : kv.Key,
                Optional = opt, Options = Js.Alternatives((string)kv.Value),
            });
        }
        var nn = t[(object)"needsNearby"];
        if (nn is JObject)
        {
            r.NearbyStation = Js.Str(nn, "station");
            // The range of 6 applies only when needsNearby is an object; without it NearbyStation
            // is null and the range is 0.
            r.NearbyRange = Js.Dbl(nn, "range", 6);
        }
        // target is a list or text.
        var target = t[(object)"target"];
        // Any target that is neither a list nor text is ignored.
        if (target is JArray) r.Target = Js.Strings(t, "target");
        else if (target != null && target.Type == JTokenType.String) r.TargetText = (string)target;
        r.QCapAdd = Js.Int(t[(object)"effect"], "qCapAdd");
        var tend = t[(object)"tend"];
        if (tend is JObject)
            r.Tend = new TendRule
            {
                Every = Js.Int(tend, "every"), Window = Js.Int(tend, "window"),
                MissLoss = Counts(tend, "missLoss"), MissGain = Counts(tend, "missGain"),
                Xp = Js.Int(tend, "xp"), Anyone = Js.Bool(tend, "anyone", true),
            };
        var text = t[(object)"text"];
        if (text is JObject) { r.TextTitleMax = Js.Int(text, "title", 40); r.TextBodyMax = Js.Int(text, "body", 600); }
        else if (r.Kind == RecipeKind.Write) { r.TextTitleMax = 40; r.TextBodyMax = 600; }
        return r;
    }

    void Reindex()
    {
        // A station named twice on one recipe puts that recipe in its list twice.
        _byStation.Clear();
        foreach (var r in _recipes)
            foreach (var st in r.Stations)
            {
                if (!_byStation.TryGetValue(st, out var list)) _byStation[st] = list = new List<Recipe>();
                list.Add(r);
            }
    }

    // ---- lookup -----------------------------------------------------------------

    public Recipe Get(string id) => id != null && _byId.TryGetValue(id, out var r) ? r : null;

    /// <summary>Enabled recipes at this station, or all of them with includeDisabled.</summary>
    public List<Recipe> ForStation(string stationId, bool includeDisabled = false)
    {
        var list = new List<Recipe>();
        if (stationId == null || !_byStation.TryGetValue(stationId, out var all)) return list;
        // The list is a fresh copy, so callers may change it.
        foreach (var r in all) if (includeDisabled || r.Enabled) list.Add(r);
        return list;
    }

    /// <summary>Every item a tool slot accepts: its tag list, or else the tool itself.</summary>
    public List<string> ToolOptions(string tool)
    {
        // For a tagged tool the stored tag list itself is returned, and changing it changes the
        // book. An untagged tool gives a one-item list of its own id.
        return tool != null && _toolTags.TryGetValue(tool, out var tags) ? tags : new List<string> { tool };
    }

    public double ToolUse(string id) => id != null && _toolUse.TryGetValue(id, out var v) ? v : 0;

    /// <summary>The floor under a mini-game's measured rep time; unknown kinds keep the fallback.</summary>
    public double MinigameMinSeconds(string mg, double fallback)
    {
        if (string.IsNullOrEmpty(mg)) return fallback;
        // Matching is by prefix, and the longest-first sort makes the most specific key win.
        // Example: with keys "forge" and "forge_weld", "forge_weld_2" gets the "forge_weld" floor.
        foreach (var e in _mgMin) if (mg.StartsWith(e.key, StringComparison.Ordinal)) return e.secs;
        return fallback;
    }

    /// <summary>A substitute for this slot item at this station, if one is declared.</summary>
    public Substitute SubstituteFor(string item, string station)
    {
        // The first declared match wins, so declaration order decides between overlapping
        // substitutes.
        foreach (var s in _subs)
            if (s.Item == item && (s.Stations.Count == 0 || s.Stations.Contains(station)))
                return s;
        return null;
    }

    /// <summary>
    /// Drop or disable entries that reference unknown items, stations or recipes.
    /// Everything touched is returned so the loader can log it - content drift must be loud.
    /// </summary>
    public List<string> Prune(Func<string, bool> exists, Func<string, bool> stationExists = null)
    {
        var log = new List<string>();
        foreach (var r in _recipes)
        {
            foreach (var slot in r.In)
            {
                // Options are removed in place, so a second Prune cannot bring back what the first
                // one dropped.
                int removed = slot.Options.RemoveAll(o => !exists(o));
                if (removed > 0) log.Add($"{r.Id}: dropped {removed} missing alternative(s) of an input");
                // Each input is checked on its own. The first failure sets the reason, and later
                // ones are not logged.
                if (slot.Options.Count == 0) Disable(r, "an input has no known item", log);
            }
            foreach (var s in r.Slots)
            {
                int removed = s.Options.RemoveAll(o => !exists(o));
                if (removed > 0) log.Add($"{r.Id}: dropped {removed} missing option(s) of slot {s.Name}");
                // An optional slot may end up with no options and still leave the recipe enabled.
                if (s.Options.Count == 0 && !s.Optional) Disable(r, $"slot {s.Name} has no known part", log);
            }
            // Unknown outputs are kept in Out; only the recipe is disabled.
            foreach (var o in r.Out) if (!exists(o.Id)) Disable(r, $"output {o.Id} is unknown", log);
            // Unknown byproducts are removed, but they never disable the recipe.
            int bp = r.By.RemoveAll(x => !exists(x.Id));
            if (bp > 0) log.Add($"{r.Id}: dropped {bp} unknown byproduct(s)");
            foreach (var tool in r.Tools)
            {
                var options = ToolOptions(tool);
                bool any = false;
                // A tool passes if any one of its tag items exists; the tag list itself is not
                // pruned.
                foreach (var o in options) any |= exists(o);
                if (!any) Disable(r, $"tool {tool} is unknown", log);
            }
            // Without stationExists, stations are neither checked nor removed.
            if (stationExists != null)
            {
                // Removed stations are not logged one by one; only the "no known station" disable
                // is logged.
                r.Stations.RemoveAll(s => !stationExists(s));
                if (r.Stations.Count == 0) Disable(r, "no known station", log);
            }
        }
        // The index is rebuilt so stations removed above no longer list the recipe. Disabled
        // recipes stay indexed, and ForStation filters them out.
        Reindex();
        return log;
    }

    static void Disable(Recipe r, string why, List<string> log)
    {
        // Only the first reason is kept and logged, so a recipe that fails several checks shows a
        // single line.
        if (!r.Enabled) return;
        r.Enabled = false;
        r.DisabledReason = why;
        log.Add($"{r.Id}: disabled - {why}");
    }

    readonly List<Recipe> _recipes = new List<Recipe>();
    readonly Dictionary<string, Recipe> _byId = new Dictionary<string, Recipe>(StringComparer.Ordinal);
    readonly Dictionary<string, List<Recipe>> _byStation = new Dictionary<string, List<Recipe>>(StringComparer.Ordinal);
    readonly Dictionary<string, List<string>> _toolTags = new Dictionary<string, List<string>>(StringComparer.Ordinal);
    readonly Dictionary<string, double> _toolUse = new Dictionary<string, double>(StringComparer.Ordinal);
    readonly List<Substitute> _subs = new List<Substitute>();
    readonly List<(string key, double secs)> _mgMin = new List<(string, double)>();
    readonly List<string> _duplicates = new List<string>();
}
}
