using System;
using System.Collections;
using System.Collections.Generic;
using Interaction;
using Newtonsoft.Json.Linq;
using Player;
using UnityEngine;
using UnityEngine.Scripting;

namespace Story
{
  /// <summary>What counts as "the weapon". Filled in at run time, inspected in the editor.</summary>
  [Serializable] public class WeaponMatch
  {
    /// <summary>
    /// Any has no case of its own in Matches and falls through to true, so it matches every weapon
    /// that is not null.
    /// </summary>
    public enum By { Any, Type, Name, Specific }

    public By by;
    [Tooltip("Used by Type.")] public Core.Enums.WeaponType type = Core.Enums.WeaponType.Sword;
    [Tooltip("Used by Name - the weapon's Display Name, or its type when it has none.")] public string name;
    [Tooltip("Used by Specific - one weapon in the scene.")] public WeaponPickup weapon;

    /// <summary>Is this the weapon?</summary>
    public bool Matches(WeaponPickup held)
    {
      // Empty hands never match, not even By.Any.
      if (held == null) return false;
      switch (by)
      {
        case By.Type: return held.WeaponType == type;
        // Compared without regard to case, so "Sword" and "sword" are the same name.
        case By.Name: return string.Equals(held.DisplayName, name, StringComparison.OrdinalIgnoreCase);
        case By.Specific: return held == weapon;
      }
      // Any, and any value outside the listed ones, matches.
      return true;
    }

    public override string ToString()
    {
      switch (by)
      {
        case By.Type: return $"a {type}";
        case By.Name: return string.IsNullOrEmpty(name) ? "(no name)" : name;
        case By.Specific: return weapon != null ? weapon.name : "(no weapon)";
      }
      return "a weapon";
    }
  }

  /// <summary>Whose hands, and which weapon on them.</summary>
  [Serializable] public class HeldWeapon
  {
    [Tooltip("Whose hands. Empty = the player.")] public Player.Character character;
    [Tooltip("Only while it is out in their hands, not while it is on their back.")] public bool mustBeDrawn;
    public WeaponMatch weapon = new WeaponMatch();

    /// <summary>
    /// Cache for Inventory(): the character last looked at and the inventory found on it.
    /// </summary>
    [NonSerialized] CharacterInventory _inventory;
    [NonSerialized] Player.Character _looked;

    /// <summary>Is it in their hands now, and the right one.</summary>
    public bool Holds()
    {
      var inventory = Inventory();
      if (inventory == null) return false;

      var held = inventory.CurrentWeaponHeld;
      if (!weapon.Matches(held)) return false;
      // held is not null here, because Matches returns false for null.
      return !mustBeDrawn || (held.Weapon != null && held.Weapon.IsDrawn);
    }

    CharacterInventory Inventory()
    {
      // The player is read again on each call, so a change of player is followed.
      var target = character != null ? character : StoryTargets.Player;
      // Looks again only when the target changes or the cached inventory reads as null, which
      // under Unity's equality also covers one that was destroyed.
      if (target != _looked || _inventory == null)
      {
        _looked = target;
        _inventory = target != null ? target.GetComponentInChildren<CharacterInventory>(true) : null;
      }
      return _inventory;
    }

    public override string ToString()
    {
      var who = character != null ? character.name : "Player";
      return $"{who} holds {weapon}{(mustBeDrawn ? " (drawn)" : "")}";
    }
  }

  /// <summary>True while a given weapon is in someone's hands.</summary>
  [Serializable] [StoryMenu("Combat/Holding Weapon")]
  public class HoldingWeaponCondition : StoryCondition
  {
    public HeldWeapon held = new HeldWeapon();

    public override bool Check() { return held.Holds(); }
    public override string Describe() { return held.ToString(); }
  }

  /// <summary>Fires the frame someone starts holding, or lets go of, a given weapon.</summary>
  [Serializable] [StoryMenu("Combat/Holding Weapon")]
  public class HoldingWeaponTrigger : StoryTrigger
  {
    public enum When
    {
      [Tooltip("The moment they start holding a matching weapon.")] StartsHolding,
      [Tooltip("The moment they stop - dropped it, threw it, put it on a rack, or swapped it.")] StopsHolding
    }

    public HeldWeapon held = new HeldWeapon();
    public When @when;

    /// <summary>
    /// The last state seen, for edge detection in Tick.
    /// </summary>
    bool _was;

    public override bool Ticks { get { return true; } }

    /// <summary>
    /// Seeded with the current state, so a weapon already held when binding does not fire on the
    /// first tick.
    /// </summary>
    protected override void OnBind() { _was = held.Holds(); }
    /// <summary>
    /// Level form of the wanted state: holding for StartsHolding, not holding for StopsHolding.
    /// </summary>
    public override bool Holds { get { return held.Holds() == (@when == When.StartsHolding); } }
    protected override void OnUnbind() { }

    public override void Tick(float dt)
    {
      // Edges, not level.
      var now = held.Holds();
      // Fires only on a change into the wanted state; StopsHolding fires on held-to-empty, never
      // on empty-to-held.
      if (now != _was && now == (@when == When.StartsHolding)) Fire();
      _was = now;
    }

    public override string Describe() { return @when == When.StartsHolding ? $"{held} - starts" : $"{held} - stops"; }
  }

  /// <summary>Somewhere to keep a weapon out of sight under a name, until Give Weapon Back hands it
  /// to someone by asking for the same name. Each name is independent.</summary>
  public static class WeaponStash
  {
    /// <summary>Weapons left under a name.</summary>
    static readonly Dictionary<string, WeaponPickup> Kept = new Dictionary<string, WeaponPickup>();

    /// <summary>Emptied when a scene is loaded on its own, because what it keeps are live
    /// references into a scene that has gone.</summary>
    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
    static void Init()
    {
      // Cleared before any scene loads, so stashed weapons do not carry over into the next play
      // session when the domain is not reloaded.
      Kept.Clear();
      // Removed before adding, so the handler is never subscribed twice.
      UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
      UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
    }

    static void OnSceneLoaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
    {
      // Additive loads keep the stash, because the scenes it points into are still loaded.
      if (mode == UnityEngine.SceneManagement.LoadSceneMode.Single) Kept.Clear();
    }

    /// <summary>Is there anything stashed under this name, still alive.</summary>
    public static bool Has(string key) { WeaponPickup weapon; return !string.IsNullOrEmpty(key) && Kept.TryGetValue(key, out weapon) && weapon != null; }

    /// <summary>Hides a weapon and remembers it under a name. Anything already stashed under that
    /// name is dropped where the new one is.</summary>
    public static void Put(string key, WeaponPickup weapon)
    {
      if (string.IsNullOrEmpty(key) || weapon == null) return;

      WeaponPickup gone;
      // Putting the same weapon again under its own name does not drop it; a different one already
      // there comes back out at the new weapon's position.
      if (Kept.TryGetValue(key, out gone) && gone != null && gone != weapon)
      {
        gone.gameObject.SetActive(true);
        gone.Drop(weapon.transform.position);
      }

      weapon.gameObject.SetActive(false);
      Kept[key] = weapon;
    }

    /// <summary>Brings a stashed weapon back out and removes it from the stash; null if nothing was there.</summary>
    public static WeaponPickup Take(string key)
    {
      WeaponPickup weapon;
      if (string.IsNullOrEmpty(key) || !Kept.TryGetValue(key, out weapon)) return null;

      // Removed even when the weapon was destroyed, so a dead entry does not stay behind.
      Kept.Remove(key);
      if (weapon != null) weapon.gameObject.SetActive(true);
      return weapon;
    }
  }

  public static class WeaponHands
  {
    /// <summary>The inventory the action and the condition both mean from "whose hands".</summary>
    public static CharacterInventory InventoryOf(Player.Character character)
    {
      var target = character != null ? character : StoryTargets.Player;
      return target != null ? target.GetComponentInChildren<CharacterInventory>(true) : null;
    }

    /// <summary>An attack or a swap cannot be taken from - waits it out, up to a second.</summary>
    public static IEnumerator WaitForHands(CharacterInventory inventory, StoryContext ctx)
    {
      // Ends at once on a null inventory or a cancel, and after about a second carries on even if
      // the hands are still busy.
      for (float waited = 0f; inventory != null && inventory.HandsBusy && waited < 1f && !ctx.Cancelled;
        waited += Time.deltaTime)
        yield return null;
    }

    /// <summary>Puts a weapon into someone's hands, dropping whatever they held.</summary>
    public static void Give(CharacterInventory inventory, WeaponPickup weapon)
    {
      if (inventory == null || weapon == null) return;

      var mine = inventory.HandOverWeapon();
      if (mine != null) mine.Drop(mine.transform.position);

      inventory.EquipDirect(weapon, false);
    }
  }

  /// <summary>Takes a weapon out of someone's hands and does something with it.</summary>
  [Serializable] [StoryMenu("Combat/Take Weapon")]
  public class TakeWeaponAction : StoryAction
  {
    public enum Then
    {
      [Tooltip("Lay it at their feet.")] Drop,
      [Tooltip("Gone for good.")] Destroy,
      [Tooltip("Kept out of sight under the stash name, for Give Weapon Back to return.")] Stash,
      [Tooltip("Hang it on a rack. Dropped instead if the rack is full.")] PutOnRack,
      [Tooltip("Straight into another character's hands.")] GiveTo
    }

    [Tooltip("Whose hands, and which weapons count. Anything else they hold is left alone.")]
    public HeldWeapon from = new HeldWeapon();
    public Then then = Then.Stash;
    [Tooltip("Used by Stash - the same name gets it back.")] public string stashName = "confiscated";
    [Tooltip("Used by PutOnRack.")] public global::Interaction.WeaponRack rack;
    [Tooltip("Used by GiveTo. Empty = the player.")] public Player.Character giveTo;

    public override IEnumerator Run(StoryContext ctx)
    {
      var inventory = WeaponHands.InventoryOf(from.character);

      yield return WeaponHands.WaitForHands(inventory, ctx);
      // Checked after the wait, because an attack or swap may have changed what is held.
      if (inventory == null || !from.Holds()) yield break;

      var taken = inventory.HandOverWeapon();
      if (taken == null) yield break;

      // Every outcome starts from a dropped weapon, scattered up to 1.5 units, so Drop has nothing
      // left to do.
      taken.Drop(inventory.transform.position, UnityEngine.Random.insideUnitCircle * 1.5f);

      switch (then)
      {
        case Then.Drop:
          break;

        case Then.Destroy:
          UnityEngine.Object.Destroy(taken.gameObject);
          break;

        case Then.Stash:
          WeaponStash.Put(stashName, taken);
          break;

        case Then.PutOnRack:
          // With no rack the weapon stays where it fell.
          if (rack != null) rack.Hang(taken);
          break;

        case Then.GiveTo:
          // If the receiver has no inventory, Give does nothing and the weapon stays dropped.
          WeaponHands.Give(WeaponHands.InventoryOf(giveTo), taken);
          break;
      }
    }

    public override string Describe()
    {
      var done = then == Then.Stash ? $"stash as '{stashName}'" : then == Then.PutOnRack ? $"onto {(rack != null ? rack.name : "(no rack)")}" : then == Then.GiveTo ? $"give to {(giveTo != null ? giveTo.name : "player")}" : then.ToString().ToLower();
      return $"Take {from.weapon} from {(from.character != null ? from.character.name : "player")}: {done}";
    }

    public override void DrawGizmos(UnityEngine.Vector3 owner)
    {
      Gizmos.color = UnityEngine.Color.red;
      StoryTargets.GizmoLine(owner, rack);
      StoryTargets.GizmoLine(owner, giveTo);
    }
  }

  /// <summary>Gives a stashed weapon back to someone; gone from the stash once given, so a second call finds nothing.</summary>
  [Serializable] [StoryMenu("Combat/Give Weapon Back")]
  public class GiveWeaponBackAction : StoryAction
  {
    [Tooltip("The name it was stashed under.")] public string stashName = "confiscated";
    [Tooltip("Who gets it. Empty = the player.")] public Player.Character to;

    public override IEnumerator Run(StoryContext ctx)
    {
      // Returns before waiting when nothing is stashed under the name.
      if (!WeaponStash.Has(stashName)) yield break;

      var inventory = WeaponHands.InventoryOf(to);

      yield return WeaponHands.WaitForHands(inventory, ctx);

      // Taken only after the wait; null if another action took it in the meantime or it was
      // destroyed.
      var weapon = WeaponStash.Take(stashName);
      if (weapon == null) yield break;

      if (inventory != null)
      {
        // Moved to the receiver first, so it is not equipped from where it was stashed.
        weapon.transform.position = inventory.transform.position;
        WeaponHands.Give(inventory, weapon);
      }
      else
      {
        // With no receiver, it is dropped where the story event is.
        weapon.Drop(ctx.Event.transform.position);
      }
    }

    public override string Describe() { return $"Give '{stashName}' back to {(to != null ? to.name : "player")}"; }
  }

  [Serializable] [StoryMenu("Combat/Has Stashed Weapon")]
  public class StashedWeaponCondition : StoryCondition
  {
    public string stashName = "confiscated";
    public override bool Check() { return WeaponStash.Has(stashName); }
    public override string Describe() { return $"'{stashName}' is stashed"; }
  }
}
