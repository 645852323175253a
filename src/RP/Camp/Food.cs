using System.Collections.Generic;
using static Core.Enums;
using Net.Camp;
using Player;
using Net.Items;
using RP.Items;
using RP.Glue;

namespace RP.Camp
{
  /// <summary>What a carried stack of food was made of, and how stale it is.</summary>
  public static class Food
  {
    /// <summary>
    /// The sickness values: 6 damage at once, and a stamina-cost effect that lasts 240 s.
    /// </summary>
    public const float SickHurt = 6f;
    public const float SickBreath = 15f;
    public const float SickSeconds = 240;
    /// <summary>
    /// Cooked food with no effects of its own heals hunger fill × share × 40. For example, fill 0.5
    /// at share 0.8 heals 16.
    /// </summary>
    public const float HealthPerFill = 40f;

    /// <summary>The content id an item carries, without its "item/" prefix.</summary>
    public static string IdOf(ItemData item)
    {
      var id = Saving.Content.Id(item);
      // Ids without the prefix come back unchanged, and null stays null.
      return id != null && id.StartsWith("item/") ? id.Substring("item/".Length) : id;
    }

    public static ItemTag TagOf(StackKey key)
      => !key.IsPlain ? Instances.TagOf(key.Inst) : ItemTag.None;

    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics() => Entries.Clear();

    /// <summary>What an item is as food, looked up once and kept.</summary>
    public static FoodEntry EntryOf(ItemData item)
    {
      if (item == null) return null;
      // Null results are cached too, so an item that is not food is looked up only once.
      if (!Entries.TryGetValue(item, out var entry))
        Entries[item] = entry = FoodBook.Of(IdOf(item));
      return entry;
    }

    public static bool Active => Hunger.Active;

    /// <summary>How fresh this copy still is, 0..1, now.  Computed, never
    /// stored.</summary>
    public static float Of(StackKey key) =>
      key.IsNone ? 1f : Freshness.Of(IdOf(key.Item), TagOf(key), Campfires.Now);

    public static float Of(ItemData item, ItemTag tag) =>
      item == null ? 1f : Freshness.Of(IdOf(item), tag, Campfires.Now);

    /// <summary>Is this carried stack one they may eat: raw food with a food
    /// tag that the cookery allows, on a world with Hunger on.</summary>
    public static bool Edible(StackKey key)
    {
      // Only entries marked Raw, carrying a food tag, pass.
      if (key.IsNone || !Active) return false;
      var entry = EntryOf(key.Item);
      var tag = TagOf(key);
      return entry != null && entry.Raw && tag.IsFood && Cookery.Edible(entry, tag.Fare);
    }

    /// <summary>What eating did in the world.  The effects are scaled by how
    /// fresh and how cooked the food is, and bad food may sicken.</summary>
    public static void Eaten(global::Player.Character who, StackKey key,
      CharacterStats stats, bool decides)
    {
      var item = key.Item;
      if (item == null) return;
      if (who != null && !Core.Headless.Active)
        Audio.GameSounds.At("World/Work/Eat",
          (UnityEngine.Vector2)who.transform.position + UnityEngine.Vector2.up * 0.9f,
          0.7f, 4f, Audio.AudioBus.World);

      // With Hunger off, every item takes the plain path: full effects and Hunger.Ate.
      var entry = Active ? EntryOf(item) : null;
      var tag = TagOf(key);
      if (entry == null)
      {
        Effects(stats, item, 1f);
        Hunger.Ate(who, item);
        return;
      }

      var fresh = Freshness.Of(entry.Id, tag, Campfires.Now);
      // Spoiled food is eaten as whatever it spoils to, at full strength and with no sickness
      // roll. This applies only when that item is registered.
      var spoiled = fresh <= 0f && entry.SpoilsTo != null
        ? RpItemRegistry.Item(entry.SpoilsTo) : null;
      if (spoiled != null)
      {
        Effects(stats, spoiled, 1f);
        Hunger.Ate(who, spoiled);
        return;
      }

      // Food with no food tag counts as raw.
      var cook = tag.IsFood ? Fare.CookOf(tag.Fare) : Cook.Raw;
      var fill = Freshness.FillShare(fresh) *
        (entry.Raw && cook != Cook.Raw ? Cookery.CookShare(cook) : 1f);
      // A cooked raw item fills by its Roast value, and anything else by the HungerFoods table.
      var hungerFill = entry.Raw && cook != Cook.Raw ? entry.Roast : HungerFoods.Of(item);
      // Items that were never raw lose value only when burnt.
      if (!entry.Raw && cook == Cook.Burnt) fill *= Cookery.CookShare(Cook.Burnt);

      Effects(stats, item, fill);
      if (entry.Raw && cook != Cook.Raw && stats != null)
      {
        // Cooked food with no effects of its own heals by what it fills.
        bool hasOwn = item.Effects != null && item.Effects.Length > 0;
        if (!hasOwn) stats.AddEffect(EffectType.InstantHealth, hungerFill * fill * HealthPerFill, 0, 0);
      }

      var eater = who != null ? who.GetComponent<Hunger>() : null;
      if (eater != null) eater.Eat(hungerFill * fill);

      // Only the deciding end rolls for sickness, so one meal can sicken at most once.
      if (!decides) return;
      if (UnityEngine.Random.value < Cookery.SickChance(entry,
        tag.IsFood ? tag.Fare : (byte)0, fresh)) Sicken(who, stats);
    }

    static void Effects(CharacterStats stats, ItemData item, float share)
    {
      if (stats == null || item.Effects == null) return;
      // Only instant healing scales with the share; the rest come at full strength.
      foreach (var effect in item.Effects)
      {
        var value = effect.type == EffectType.InstantHealth ? effect.value * share : effect.value;
        stats.AddEffect(effect.type, value, effect.duration, effect.cooldown);
      }
    }

    /// <summary>Bad food hurts, and makes effort cost more for a while.</summary>
    public static void Sicken(global::Player.Character who, CharacterStats stats)
    {
      if (stats != null)
      {
        stats.AddEffect(EffectType.InstantDamage, SickHurt, 0, 0);
        stats.AddEffect(EffectType.StaminaCostMultiplier, SickBreath, SickSeconds, 0);
      }
      // The message is sent even when there are no stats to hurt.
      CampNet.Tell(who, "Your stomach turns.");
    }

    /// <summary>Has this carried item a fire's use: wood to lay a fire, a
    /// candle to stand on what they face, or salt for raw meat and fish.  False
    /// leaves the item to its other uses.</summary>
    public static bool Uses(global::Player.Character who,
      global::Player.CharacterInventory inv, StackKey key)
    {
      if (!Campfires.Active || key.IsNone || inv == null || who == null) return false;
      var id = IdOf(key.Item);
      if (CampfireState.Lays(id))
      {
        // True even on failure: the item is still handled as a fire use, and the reason is told.
        if (!Campfires.Lay(who, id, out var why)) CampNet.Tell(who, why);
        return true;
      }
      if (id == "TallowCandle")
      {
        if (!Campfires.StandCandle(who, out var why)) CampNet.Tell(who, why);
        return true;
      }
      if (id == "Salt")
      {
        // SaltFood returns how many it salted, and zero picks the other message.
        var did = CampBook.SaltFood(new CampBag(inv), Campfires.Now);
        CampNet.Tell(who, did > 0 ? "You rub the salt in." : "You carry no raw meat or fish to salt.");
        return true;
      }
      return false;
    }

    static readonly Dictionary<ItemData, FoodEntry> Entries = new();
  }

  /// <summary>One clock for how the food bodies carry keeps: one bag a
  /// cycle, in turn.</summary>
  public sealed class FoodKeeper : UnityEngine.MonoBehaviour
  {
    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics() => _keeper = null;

    static FoodKeeper _keeper;
    /// <summary>
    /// _next moves before use, so the first pass starts at index 1. When the number of bags
    /// changes, a bag may be skipped or visited twice.
    /// </summary>
    int _next;
    float _due;
    readonly List<StackKey> _rows = new();
    readonly List<CharacterInventory> _bags = new();

    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.AfterSceneLoad)]
    static void Boot()
    {
      if (_keeper != null) return;
      var host = new UnityEngine.GameObject("Food Keeper")
        { hideFlags = UnityEngine.HideFlags.HideAndDontSave };
      UnityEngine.Object.DontDestroyOnLoad(host);
      _keeper = host.AddComponent<FoodKeeper>();
    }

    void Update()
    {
      if (!Food.Active || !Net.Authority.Decides) return;
      // One bag every 0.2 s, so with 5 bags each bag is settled once a second.
      if ((_due -= UnityEngine.Time.unscaledDeltaTime) > 0f) return;
      using (Net.Admin.PerfClock.Time(Net.Admin.PerfClock.Slot.Vitals))
      {
      _due = 0.2f;
      _bags.Clear();
      // Online, every body on the roster is settled. Offline, only the local one is.
      if (Net.Authority.Online)
        foreach (var slot in Net.Roster.All)
        {
          var inv = slot?.Body != null
            ? slot.Body.GetComponentInChildren<CharacterInventory>() : null;
          if (inv != null) _bags.Add(inv);
        }
      else
      {
        var local = Net.Roster.Local?.Body;
        if (local != null)
        {
          var inv = local.GetComponentInChildren<CharacterInventory>();
          if (inv != null) _bags.Add(inv);
        }
      }
      if (_bags.Count == 0) return;
      _next = (_next + 1) % _bags.Count;
      Keep(_bags[_next], Campfires.Now, _rows);
      }
    }

    /// <summary>Settle what a bag holds at `now`: food not yet stamped gets
    /// its freshness stamp, and food past its end becomes what it spoils to.
    /// Unique items are left alone.  Returns how many stacks changed.</summary>
    public static int Keep(CharacterInventory inv, double now, List<StackKey> scratch)
    {
      scratch.Clear();
      // Rows are copied because removing and adding stacks changes inv.Rows.
      scratch.AddRange(inv.Rows);
      int turned = 0;
      foreach (var key in scratch)
      {
        var entry = Food.EntryOf(key.Item);
        if (entry == null || key.IsUnique) continue;
        var tag = Food.TagOf(key);
        var amount = inv.AmountOf(key);
        if (amount == 0) continue;

        ItemTag newTag = tag;
        ItemData replacement = key.Item;

        if (!tag.IsFood)
        {
          // Food not yet stamped is stamped at `now`, with fare 0.
          newTag = tag.WithFood(Freshness.Stamp(now, entry, 0), 0);
        }
        else
        {
          var fresh = Freshness.At(entry, tag.Fare, tag.MadeAt, now);
          // Written as !(fresh <= 0) so that NaN freshness counts as still good.
          if (entry.SpoilsTo == null || !(fresh <= 0f)) continue;
          var ruined = RpItemRegistry.Item(entry.SpoilsTo);
          if (ruined == null) continue;
          replacement = ruined;
          newTag = tag.WithoutFood();
        }
        // The stack is replaced and counted only when removing it succeeded.
        if (inv.RemoveItem(key, amount).Item1)
        {
          inv.AddItem(replacement, newTag, amount);
          turned++;
        }
      }
      return turned;
    }
  }
}
