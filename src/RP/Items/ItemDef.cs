using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using RP.Util;
using CoreEnums = Core.Enums;

namespace RP.Items
{
  /// One effect an item applies on use.
  public sealed class EffectDef
  {
    public string Type;
    public float Value;
    public float Duration;
    public float Cooldown;
  }

  /// One item definition (bundled catalogue record; the base unit).
  public sealed class ItemDef
  {
    public string Id;
    public string Name;
    public string Description;
    public string NameEn;
    public string DescriptionEn;
    public CoreEnums.ItemType ItemType = CoreEnums.ItemType.Misc;
    public bool Stackable = true;
    public int StackSize = 1;
    /// Unit price in coins.
    public int Price;
    public float Weight;
    public string DropSound = "Auto";
    public List<EffectDef> Effects = new List<EffectDef>();
    public float UseCooldown;
    public bool KeptOnDeath;
    public bool Readable;
    public string Icon;
    /// Where the item comes from; "new" marks an added one.
    public string Origin;
    public string Tier;
    public bool IsNew => Origin == "new";
    /// Whether this item takes part in the registration order.
    public bool Register = true;

    /// <summary>
    /// A non-stackable item always holds 1; a StackSize below 1 counts as 1.
    /// </summary>
    public int MaxStack => Stackable ? Math.Max(1, StackSize) : 1;
  }

  /// One piece of gear: an equipment definition.
  public sealed class GearDef
  {
    public string Id;
    public string Name;
    public string NameEn;
    public GearKind Kind;
    public string Layer;
    public string Material;
    public string Base;
    public List<string> FitsOn = new List<string>();
    public int Price;
    public string Origin;
    public string Tier;
    public bool IsNew => Origin == "new";
    public bool Noble;
    public bool Composed;
  }

  /// The item definitions loaded from the bundled catalogue: items, gear and
  /// flags-only ids, plus price overrides.
  public sealed class ItemDefs
  {
    public IReadOnlyDictionary<string, ItemDef> Items => _items;
    public IReadOnlyDictionary<string, GearDef> Gear => _gear;
    /// Flags-only ids: kept on death, readable.
    public IReadOnlyDictionary<string, (bool kept, bool readable)> FlagsOnly => _flagsOnly;
    /// Duplicate ids seen while loading (surfaced by tests).
    public IReadOnlyList<string> Duplicates => _duplicates;

    public static ItemDefs Parse(string json) => Parse(JObject.Parse(json));

    public static ItemDefs Parse(JObject root)
    {
      var d = new ItemDefs();
      foreach (JToken t in Js.Arr(root, "items"))
      {
        var it = new ItemDef
        {
          Id = Js.Str(t, "id", null),
          Name = Js.Str(t, "name"),
          NameEn = Js.Str(t, "nameEn"),
          Description = Js.Str(t, "description"),
          DescriptionEn = Js.Str(t, "descriptionEn"),
          Stackable = Js.Bool(t, "stackable", true),
          StackSize = Math.Max(1, Js.Int(t, "stackSize", 1)),
          Price = Math.Max(0, Js.Int(t, "price")),
          Weight = (float)Js.Dbl(t, "weight"),
          DropSound = Js.Str(t, "dropSound", "Auto"),
          UseCooldown = (float)Js.Dbl(t, "useCooldown"),
          KeptOnDeath = Js.Bool(t, "keptOnDeath"),
          Readable = Js.Bool(t, "readable"),
          Icon = Js.Str(t, "icon", null),
          Origin = Js.Str(t, "origin", "new"),
          Tier = Js.Str(t, "tier", null),
          Register = Js.Bool(t, "register", true)
        };
        // An unknown or misspelled itemType falls back to Misc.
        it.ItemType = Enum.TryParse(Js.Str(t, "itemType", "Misc"), out CoreEnums.ItemType it2)
          ? it2 : CoreEnums.ItemType.Misc;
        foreach (JToken e in Js.Arr(t, "effects"))
        {
          it.Effects.Add(new EffectDef
          {
            Type = Js.Str(e, "type", null),
            Value = (float)Js.Dbl(e, "value"),
            Duration = (float)Js.Dbl(e, "duration"),
            Cooldown = (float)Js.Dbl(e, "cooldown")
          });
        }
        // A row without an id is dropped whole, effects included.
        if (string.IsNullOrEmpty(it.Id)) continue;
        // A repeated id is recorded, and the later row replaces the earlier one.
        if (d._items.ContainsKey(it.Id)) d._duplicates.Add(it.Id);
        d._items[it.Id] = it;
      }
      foreach (JToken t in Js.Arr(root, "gear"))
      {
        var g = new GearDef
        {
          Id = Js.Str(t, "id", null),
          Name = Js.Str(t, "name"),
          NameEn = Js.Str(t, "nameEn"),
          Kind = Js.Str(t, "kind", null) == "weapon" ? GearKind.Weapon : GearKind.Body,
          Layer = Js.Str(t, "layer", null),
          Material = Js.Str(t, "material", null),
          Base = Js.Str(t, "base", null),
          Origin = Js.Str(t, "origin", "existing"),
          Tier = Js.Str(t, "tier", null),
          Price = Math.Max(0, Js.Int(t, "price")),
          Noble = Js.Bool(t, "noble"),
          Composed = Js.Bool(t, "composed"),
          FitsOn = Js.Strings(t, "fitsOn")
        };
        if (string.IsNullOrEmpty(g.Id)) continue;
        // An id shared with an item is recorded but both definitions stay; RefPrice then reads the
        // item's price.
        if (d._gear.ContainsKey(g.Id) || d._items.ContainsKey(g.Id)) d._duplicates.Add(g.Id);
        d._gear[g.Id] = g;
      }
      foreach (JToken t in Js.Arr(root, "flagsOnly"))
      {
        string id = Js.Str(t, "id", null);
        if (string.IsNullOrEmpty(id)) continue;
        if (d._items.ContainsKey(id) || d._gear.ContainsKey(id) || d._flagsOnly.ContainsKey(id))
          d._duplicates.Add(id);
        d._flagsOnly[id] = (Js.Bool(t, "keptOnDeath"), Js.Bool(t, "readable"));
      }
      return d;
    }

    /// Price overrides that win over the catalogue's own prices; replaces any
    /// earlier set.
    public void SetOverrides(IEnumerable<KeyValuePair<string, int>> overrides)
    {
      _overrides.Clear();
      if (overrides == null) return;
      foreach (KeyValuePair<string, int> kv in overrides) _overrides[kv.Key] = kv.Value;
    }

    /// <summary>
    /// A null id gives null or false instead of the exception a dictionary lookup would throw.
    /// </summary>
    public ItemDef Item(string id) => id != null && _items.TryGetValue(id, out ItemDef d) ? d : null;
    public GearDef GearOf(string id) => id != null && _gear.TryGetValue(id, out GearDef g) ? g : null;
    public bool IsItem(string id) => id != null && _items.ContainsKey(id);
    public bool IsGear(string id) => id != null && _gear.ContainsKey(id);
    public bool Exists(string id) => IsItem(id) || IsGear(id);

    /// The reference price: an override wins over the item's or gear's own
    /// price. -1 when none is known.
    public int RefPrice(string id)
    {
      if (id == null) return -1;
      // An override is taken as given, even 0 or negative; PriceAt turns a negative one into 0.
      if (_overrides.TryGetValue(id, out int ov)) return ov;
      if (_items.TryGetValue(id, out ItemDef it)) return it.Price;
      if (_gear.TryGetValue(id, out GearDef g)) return g.Price;
      return -1;
    }

    /// The price of an instance with this tag: a quality on the tag scales the
    /// reference price.
    public int PriceAt(string id, ItemTag tag)
    {
      int r = RefPrice(id);
      // An unknown id (-1) or a price of 0 gives 0 whatever the quality.
      if (r <= 0 || !tag.HasQuality) return Math.Max(0, r);
      // Quality 0 gives 0.6 times, 50 gives exactly 1, 100 gives 1.4: a reference price of 25
      // becomes 15, 25 or 35. Midpoints round to even.
      return (int)Math.Round(r * (0.6 + 0.008 * tag.Quality));
    }

    /// <summary>
    /// Ids without an item definition, gear included, stack to 1 and weigh 0.
    /// </summary>
    public int MaxStack(string id) => Item(id)?.MaxStack ?? 1;
    public float WeightOf(string id) => Item(id)?.Weight ?? 0f;

    /// Whether an item is kept on death. typeIfUnknown: the class to use when
    /// the catalogue does not define the id.
    public bool KeptOnDeath(string id, ItemTag tag = default, CoreEnums.ItemType? typeIfUnknown = null)
    {
      // A tag holding a document keeps the item, and below makes it readable, ahead of any
      // catalogue flag.
      if (tag.HasDocument) return true;
      if (id != null && _items.TryGetValue(id, out ItemDef item))
        return item.KeptOnDeath || item.ItemType == CoreEnums.ItemType.Quest || item.ItemType == CoreEnums.ItemType.Key;
      if (id != null && _flagsOnly.TryGetValue(id, out (bool kept, bool readable) fo)) return fo.kept;
      // Reached for gear ids too, since gear is neither an item nor a flags-only id.
      return typeIfUnknown.GetValueOrDefault() == CoreEnums.ItemType.Quest || typeIfUnknown.GetValueOrDefault() == CoreEnums.ItemType.Key;
    }

    public bool Readable(string id, ItemTag tag = default)
    {
      if (tag.HasDocument) return true;
      if (id != null && _items.TryGetValue(id, out ItemDef item)) return item.Readable;
      // Gear and unknown ids are never readable without a document tag.
      return id != null && _flagsOnly.TryGetValue(id, out (bool kept, bool readable) fo) && fo.readable;
    }

    /// Registration order is sorted-id, so ids are deterministic forever.
    public List<string> RegisterOrder()
    {
      var ids = new List<string>();
      foreach (ItemDef d in _items.Values)
        if (d.Register) ids.Add(d.Id);
      // Ordinal sorting makes the order independent of culture and load order; items with register
      // false are left out.
      ids.Sort(StringComparer.Ordinal);
      return ids;
    }

    /// One wire id space per set of definitions, items then gear.
    public IdTable WireIds()
    {
      // Items come first, then gear, each in dictionary enumeration order, so both ends need
      // tables built from the same catalogue.
      var ids = new List<string>(_items.Keys);
      ids.AddRange(_gear.Keys);
      return new IdTable(ids);
    }

    private readonly Dictionary<string, ItemDef> _items = new Dictionary<string, ItemDef>(StringComparer.Ordinal);
    private readonly Dictionary<string, GearDef> _gear = new Dictionary<string, GearDef>(StringComparer.Ordinal);
    private readonly Dictionary<string, (bool, bool)> _flagsOnly = new Dictionary<string, (bool, bool)>(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _overrides = new Dictionary<string, int>(StringComparer.Ordinal);
    private readonly List<string> _duplicates = new List<string>();
  }

  /// Where an item's picture lives: its resource name, its asset path and its
  /// sprite-field path.
  public static class ItemIcons
  {
    public const string Folder = "RP/Icons/";
    public const string AssetFolder = "Assets/Resources/RP/Icons/";
    public const string GroundSuffix = "_Ground";
    /// <summary>
    /// Example: Resource("rope", true) is "RP/Icons/rope_Ground", and AssetPath adds
    /// "Assets/Resources/" and ".png"; AssetFolder spells that same prefix.
    /// </summary>
    public static string Resource(string id, bool ground = false) => Folder + id + (ground ? GroundSuffix : "");
    public static string AssetPath(string id, bool ground = false) => "Assets/Resources/" + Resource(id, ground) + ".png";
    /// The sprite-field path spelling the same place.
    public static string IconField(string id) => "Resources/RP/Icons/" + id;
  }
}
