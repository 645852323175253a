namespace Player {
using System;
using System.Collections.Generic;
using UnityEngine;

  /// <summary>Puts a brawler's clothes, weapon, carried pieces, colours and hair on a body from a kit,
  /// with the livery of the arms the body fights under.</summary>
  public static class Outfitter {
    const int MetalFinish = 0;
    const int TrimFinish = 1;
    const int ClothFinish = 3;

    /// <summary>Checks what a body would wear without putting it on: the pieces of every layer that comes
    /// up, a sash in place of belts where the arms are borne but the kit cannot show them as a tabard, the
    /// weapon, an off hand for a one-handed weapon, and the pieces carried.</summary>
    public static Plan Pick(NpcKit kit, System.Random dice, string arms) {
      Plan plan = new Plan();
      if (kit == null) return plan;
      // A sash is worn when arms are given and the kit either doesn't bear arms or the arms have
      // no tabard.
      bool sash = !string.IsNullOrEmpty(arms) && (!kit.bearsArms || !HasTabard(arms));
      foreach (NpcKit.Layer layer in kit.wear) {
        if (layer == null || layer.pieces.Length == 0) continue;
        // A chance of 0 never adds the layer, and a chance of 1 or more always does.
        if (dice.NextDouble() >= layer.chance) continue;
        foreach (string id in NpcKit.Set(Any(layer.pieces, dice))) {
          var prefab = Thing(id.Trim());
          if (prefab == null) continue;
          // The sash replaces belts, so belt pieces are dropped here and the sash is added once
          // after the loop.
          if (sash && prefab.TryGetComponent(out ArmorPiece piece) && piece.layer == ArmorLayer.Belt) continue;
          plan.Clothes.Add(prefab);
        }
      }
      if (sash) { var ribbon = Thing("Sash"); if (ribbon != null) plan.Clothes.Add(ribbon); }
      plan.Weapon = Thing(Any(kit.weapons, dice));
      var firearm = plan.Weapon != null ? plan.Weapon.GetComponentInChildren<ProceduralWeapon>(true) : null;
      // The off-hand roll is only drawn for a one-handed weapon, so two-handed weapons use one
      // draw fewer.
      if (firearm != null && firearm.oneHanded && dice.NextDouble() < kit.offHandChance) plan.OffHand = Thing(Any(kit.offHands, dice));
      if (dice.NextDouble() < kit.sidearmChance) Add(plan.Carried, Thing(Any(kit.sidearms, dice)));
      // A crossbow always gets a slung piece, with no roll.
      if (firearm is CrossbowWeapon) Add(plan.Carried, Thing(Any(kit.slung, dice)));
      if (dice.NextDouble() < kit.missileChance) Add(plan.Carried, Thing(Any(kit.missiles, dice)));
      return plan;
    }

    /// <summary>Dresses, arms and colours a body from a kit. <paramref name="counter"/> is the opposing
    /// side, which wears the stripe instead of the paint.</summary>
    public static Testing.StartArmed Dress(Character body, NpcKit kit, string arms, int seed, bool counter = false) {
      // A null body or kit returns null and adds nothing to the body.
      if (body == null || kit == null) return null;
      // All the rolls come from this one seed. Pick draws first and Colour carries on with the
      // same dice, so an extra draw in Pick changes the colours that a given seed produces.
      var dice = new System.Random(seed);
      Plan plan = Pick(kit, dice, arms);
      if (body is NpcBrain brain) {
        brain.station = kit.rank;
        brain.KitName = kit.name;
      }
      // The clothes must be on before Colour runs, because Colour finds the pieces to dye among
      // the body's children.
      Testing.Arena.Dress(body.gameObject, plan.Clothes);
      var armed = body.gameObject.AddComponent<Testing.StartArmed>();
      armed.weapon = plan.Weapon;
      armed.offHand = plan.OffHand;
      armed.carried = plan.Carried.ToArray();
      Colour(body.gameObject, kit, dice, arms, counter);
      if (kit.bearsArms && HasTabard(arms)) Liveried.Bear(body, arms, true);
      return armed;
    }

    /// <summary>Dyes a dressed body the way its kit's rank reads: cloth from the rank's colours or the
    /// livery's on the upper ranks, the metal finish and fittings on mail and plate, then the weapon's
    /// finish and the hair. Pieces whose names begin with "Dev" are left as they are.</summary>
    public static void Colour(GameObject body, NpcKit kit, System.Random dice, string arms, bool counter = false) {
      if (body == null || kit == null) return;
      // A rank past the last row reads as the top row, and a negative rank reads as the bottom
      // row.
      int rank = Mathf.Clamp((int)kit.rank, 0, Cloth.Length - 1);
      byte coatColour = Any(Cloth[rank], dice);
      byte legColour = Any(Cloth[rank], dice);
      byte steel = Any(Steel[rank], dice);
      byte fittings = Any(Fittings[rank], dice);
      // Livery always, whatever the kit. The steel stays the rank's.
      Livery(arms, counter, out byte trim, out byte second);
      // From rank 2 up, the coat takes the livery's first colour, and the legs take the second
      // colour or the first when there is no second. Rank 1 puts only the legs in livery. Rank 0
      // keeps the rank's colours.
      if (trim != 0 && rank >= 2) {
        coatColour = trim;
        legColour = second != 0 ? second : trim;
      } else if (trim != 0 && rank == 1) {
        legColour = trim;
      }
      foreach (var piece in body.GetComponentsInChildren<ArmorPiece>(true)) {
        string name = Saving.Content.Bare(piece.gameObject.name);
        if (name.StartsWith("Dev")) continue; // a tester's loadout
        // This relies on the enum order: Chainmail and every material after it count as metal.
        bool plated = piece.material >= ArmorPiece.Kind.Mail;
        byte cloth = piece.layer == ArmorLayer.Hose ? legColour : coatColour;

        if (piece.TryGetComponent(out ClothingColors dyes)) {
          for (int i = 0; i < dyes.parts.Count; i++) {
            ClothingColors.Part part = dyes.parts[i];
            // Heraldry parts are skipped so the arms painted on them survive. A null part name
            // counts as empty.
            if (part == null || (part.name ?? "").ToLowerInvariant().Contains("heraldry")) continue;
            var dye = Modes.Brawl.Loadouts.DyeOf(
              Modes.Brawl.Loadouts.IsMetal(part.name, plated) ? fittings : cloth);
            if (dye != null) part.color = dye.Colour;
          }
          dyes.Apply();
        }

        // The array is sized from Finish.Names, so the indices 0, 1 and 3 need at least four
        // names.
        var tints = new byte[Modes.Brawl.Finish.Names.Length];
        if (plated) { tints[MetalFinish] = steel; tints[TrimFinish] = fittings; }
        // A sash shows the livery's first colour, or the coat or leg cloth when the arms name no
        // party.
        if (name == "Sash") tints[ClothFinish] = trim != 0 ? trim : cloth;
        else if (kit.Dyed(name)) tints[ClothFinish] = cloth;
        // Zero means "the piece's own setting", so a piece with nothing to change gets no
        // PieceFinish at all.
        if (tints[MetalFinish] != 0 || tints[TrimFinish] != 0 || tints[ClothFinish] != 0) PieceFinish.Set(piece, tints);
      }
      // The grip takes the livery only from rank 2 up; zero leaves the weapon's own grip.
      byte grip = rank >= 2 ? trim : (byte)0;
      WeaponFinish.Set(body, new byte[] { 0, grip, fittings });
      Hair(body, kit, dice);
    }

    static void Hair(GameObject body, NpcKit kit, System.Random dice) {
      // A hair name that is not in the list gives -1, which falls back to entry 0. A kit with no
      // hairs gives null and lands on entry 0 the same way.
      int hair = Mathf.Max(0, Named(HairLook.Hairs, Any(kit.hairs, dice)));
      // The beard pick draws from the dice only when the beard roll passes, so the number of draws
      // changes from body to body.
      int beard = dice.NextDouble() < kit.beardChance ? Mathf.Max(0, Named(HairLook.Beards, Any(kit.beards, dice))) : 0;
      HairLook.Put(body, hair, beard, HairColours[dice.Next(HairColours.Length)]);
    }

    /// <summary>
    /// Picks are uniform over the entries, so repeats add weight: 1 and 2 each come up 3 times in
    /// 11, 4 comes up 2 times in 11, and the rest 1 time in 11 each.
    /// </summary>
    static readonly int[] HairColours = { 1, 1, 1, 2, 2, 2, 4, 4, 0, 3, 5 };

    static int Named((string piece, string prefab)[] from, string name) {
      for (int i = 0; i < from.Length; i++) if (from[i].piece == name) return i;
      return -1;
    }

    static bool HasTabard(string arms) { var party = HeraldryCatalog.Of(arms); return party != null && party.tabard != null; }

    /// <summary>The dyes nearest a party's paint and stripe, the other way round for the counter side;
    /// both zero when the arms name no party.</summary>
    static void Livery(string arms, bool counter, out byte first, out byte second) {
      first = 0;
      second = 0;
      var party = HeraldryCatalog.Of(arms);
      if (party == null) return;
      // The counter side swaps paint and stripe, so its coat wears the stripe.
      first = NearestDye(counter ? party.stripe : party.paint);
      second = NearestDye(counter ? party.paint : party.stripe);
    }

    /// <summary>Whether two parties' paints fall to the same dye.</summary>
    public static bool SameColours(string a, string b) {
      var pa = HeraldryCatalog.Of(a);
      var pb = HeraldryCatalog.Of(b);
      // Only the paints are compared. An unknown party on either side gives false.
      return pa != null && pb != null && NearestDye(pa.paint) == NearestDye(pb.paint);
    }

    /// <summary>The dye nearest a colour, leaving out metal and dev-only dyes.</summary>
    static byte NearestDye(Color32 want) {
      byte best = 0;
      int bestSoFar = int.MaxValue;
      foreach (var dye in Modes.Brawl.Loadouts.Dyes) {
        if (dye.Metal || dye.DevOnly) continue;
        // This is the squared RGB distance. Wanting (200,0,0) against a dye of (180,10,0) gives
        // 400+100+0 = 500.
        int dr = dye.Colour.r - want.r, dg = dye.Colour.g - want.g, db = dye.Colour.b - want.b;
        int far = dr * dr + dg * dg + db * db;
        // The test is strict, so on a tie the earlier dye in the list wins. With no eligible dye
        // the result is 0, which reads as "no livery".
        if (far < bestSoFar) { bestSoFar = far; best = dye.Id; }
      }
      return best;
    }

    /// <summary>One armour or weapon prefab by the name a kit lists.</summary>
    public static GameObject Thing(string name) => string.IsNullOrEmpty(name) ? null : Saving.Content.Prefab("thing/" + name);

    /// <summary>The id a prefab asks a give for, so a body's kit round-trips.</summary>
    public static string IdOf(GameObject prefab) => prefab == null ? "" : "thing/" + prefab.name;

    static void Add(List<GameObject> into, GameObject thing) { if (thing != null) into.Add(thing); }
    /// <summary>
    /// An empty or null list gives default: null for names, 0 for dye ids. No dice are drawn in
    /// that case.
    /// </summary>
    static T Any<T>(T[] from, System.Random dice) => from == null || from.Length == 0 ? default : from[dice.Next(from.Length)];

    /// <summary>What a body is dressed with: the weapon and off hand, either of them null, plus every
    /// piece to wear and carry.</summary>
    public sealed class Plan {
      public GameObject Weapon, OffHand;
      public readonly List<GameObject> Clothes = new List<GameObject>();
      public readonly List<GameObject> Carried = new List<GameObject>();
    }

    // Cloth dye ids to pick from, one row per rank.
    static readonly byte[][] Cloth = {
      new byte[] { 1, 1, 2, 2, 14, 14, 15, 15, 32 },
      new byte[] { 1, 2, 2, 14, 14, 15, 15, 32, 13, 6 },
      new byte[] { 3, 17, 4, 4, 6, 19, 7, 12, 13 },
      new byte[] { 8, 8, 7, 7, 12, 30, 17, 19, 11 }
    };
    /// <summary>Steel finishes to pick from, one row per rank.</summary>
    static readonly byte[][] Steel = {
      new byte[] { 20, 20, 20, 20, 20, 25, 25, 26 },
      new byte[] { 20, 20, 20, 20, 20, 25, 25, 33, 29, 34 },
      new byte[] { 20, 20, 20, 24, 24, 25, 25, 27, 33, 29, 34 },
      new byte[] { 24, 24, 24, 24, 20, 20, 25, 27 }
    };
    static readonly byte[][] Fittings = {
      new byte[] { 20 },
      new byte[] { 20, 21 },
      new byte[] { 21, 21, 20 },
      new byte[] { 23, 23, 21 }
    };
  }
}
