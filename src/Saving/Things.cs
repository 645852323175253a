/*
 * Turns pickup components into the GameObject a save stores, and reads that object's state into a
 * JObject of short keys or writes one back. State and Apply share the keys "item", "n", "inst",
 * "hp", "plant", "gun", "held", "loads", "out", "saber", "wear", "worn" and "colours", so renaming
 * one means changing both. Pack and Unpack carry a state as compact UTF-8 JSON, and Lay puts a
 * thing back in the world at a position and angle. Held tells a caller whether a thing is carried
 * rather than lying loose.
 */
using System.Collections.Generic;
using Firearms;
using Net.Items;
using Newtonsoft.Json.Linq;
using Player;
using RP.Glue;
using RP.Weapons;
using UnityEngine;

namespace Saving
{
    /// <summary>
    /// Reading a pickup's save state and writing one back, and the idea of which
    /// GameObject a pickup Component is.
    /// </summary>
    public static class Things
    {
        /// <summary>
        /// The thing a pickup Component is: the gun or shield the player picks up.
        /// Null for a part of a worn set - its wearer carries them, and a part is not
        /// something lying on the ground.
        /// </summary>
        public static GameObject Root(Component c)
        {
            // A null component or any type not listed matches no case and falls through to the
            // final null.
            switch (c)
            {
                case WeaponPickup weapon:
                    return weapon.gameObject;

                case ItemPickup item:
                    return item.gameObject;

                case Shield shield:
                    return shield.gameObject;

                case ArmorPiece piece:
                    // GetComponentInParent starts at the piece itself, so a piece sitting on or
                    // under an ItemPickup yields null; that pickup is matched as its own root
                    // instead.
                    if (piece.GetComponentInParent<ItemPickup>(true) != null)
                    {
                        return null;
                    }
                    // The search starts at the parent, not the piece, so only an enclosing
                    // ArmorPiece makes this one a nested part; the topmost piece is the root.
                    var parent = piece.transform.parent;
                    return parent != null && parent.GetComponentInParent<ArmorPiece>(true) != null ? null : piece.gameObject;
            }
            return null;
        }

        /// <summary>True when a thing a save holds in a world is in someone's hand - so the
        /// world has nothing there to save, but the posture does.</summary>
        public static bool Held(GameObject thing)
        {
            // The checks run in order and the first component found decides. An object with both a
            // WeaponPickup and an ItemPickup is judged by the weapon's equip or rack state.
            if (thing.TryGetComponent<WeaponPickup>(out var weapon))
            {
                return weapon.IsEquipped ||
                    weapon.RackSlot != null;
            }
            if (thing.TryGetComponent<Shield>(out var shield))
            {
                return shield.Owner != null;
            }
            if (thing.TryGetComponent<ItemPickup>(out var item))
            {
                return item.IsEquipped;
            }
            // Falls back to whether the thing or any ancestor belongs to an Outfit, which covers
            // armour pieces being worn.
            return thing.GetComponentInParent<Outfit>() != null;
        }

        /// <summary>
        /// A pickup's save state: what a counter holds, a shield's hull, a weapon's
        /// clothing and its wear.
        /// Null when there is none of these.
        /// </summary>
        public static JObject State(GameObject thing)
        {
            return State(thing, false);
        }

        /// <summary>
        /// `full` adds the clothing colours of the thing.
        /// </summary>
        public static JObject State(GameObject thing, bool full)
        {
            // State stays null until some block has something to record; each block uses ??= so
            // the first contributor creates the object.
            JObject state = null;
            if (thing.TryGetComponent<ItemPickup>(out var item) && item.ItemData != null)
            {
                state ??= new JObject();
                state["item"] = Content.Id(item.ItemData);
                state["n"] = item.Amount;
                if (item.Dropped)
                {
                    state["dropped"] = true;
                }
                // The instance entry is written only when the pickup has a real instance and the
                // lookup finds its data.
                if (!item.Instance.IsNone && Instances.TryGet(item.Instance, out var data))
                {
                    state["inst"] = InstanceTable.Entry(item.Instance, data);
                }
            }
            if (thing.TryGetComponent<Shield>(out var shield))
            {
                state ??= new JObject();
                state["hp"] = Saves.Round(shield.Health);
                if (shield.Planted)
                {
                    state["plant"] = Saves.Round(shield.PlantedFacing);
                }
            }
            string clothing =
                thing.TryGetComponent<ComposedWeapon>(out var composed) ? composed.SavedText : null;
            // The procedural weapon is searched for only under a WeaponPickup, so the wear, gun
            // and quiver blocks below skip plain items.
            ProceduralWeapon weapon = thing.TryGetComponent<WeaponPickup>(out _)
                ? thing.GetComponentInChildren<ProceduralWeapon>(true)
                : null;
            // WeaponState.Write gets the state so far and its result replaces it. The edge is
            // packed only once EdgeTouched is set, otherwise null is passed.
            state = WeaponState.Write(
                state,
                clothing,
                weapon != null && weapon.EdgeTouched ? weapon.PackEdge() : null
            );
            if (weapon != null)
            {
                // What it has come to look like, carried as its packed wear code.
                var wear = Player.WeaponWear.Seen(weapon)?.Pack();
                if (wear != null)
                {
                    state ??= new JObject();
                    state["wear"] = wear;
                }
            }
            if (weapon is Firearm firearm)
            {
                state ??= new JObject();
                state["gun"] = firearm.SavedAmmo();
            }
            // The ammunition a quiver carries, and its loads when they are more than the
            // plain one.
            if (weapon is Quiver quiver)
            {
                state ??= new JObject();
                state["held"] = quiver.Count;
                // The load list is kept only when it says more than the count alone: one load of
                // the plain item saves just "held", while two loads save [["id", n], ["id", m]].
                if (quiver.Loads.Count > 1 || (quiver.Loads.Count == 1 && quiver.Loads[0].Item != quiver.Plain))
                {
                    var loads = new JArray();
                    foreach (var load in quiver.Loads)
                    {
                        loads.Add(new JArray(Content.Id(load.Item), load.Count));
                    }
                    state["loads"] = loads;
                }
            }
            var torch = thing.GetComponentInChildren<TorchWeapon>(true);
            // Only an unlit torch writes "out"; Apply reads a missing key as lit.
            if (torch != null && torch.Flame != null && !torch.Flame.IsLit)
            {
                state ??= new JObject();
                state["out"] = true;
            }
            if (thing.GetComponentInChildren<Lightsaber>(true) is { } saber)
            {
                state ??= new JObject();
                // The crystal is stored as its underlying integer so Apply can cast it back.
                state["saber"] = (int)saber.crystal;
            }
            var pieces = thing.GetComponentsInChildren<ArmorPiece>(true);
            var broken = false;
            foreach (var piece in pieces)
            {
                // A piece counts as damaged below 0.999, which allows for float drift on a full
                // piece.
                broken |= piece.Condition < 0.999f;
            }
            if (broken)
            {
                // Once any piece is damaged, every piece's condition is written in child order.
                // Apply restores them by that index, so three pieces at 1, 0.5, 1 give [1, 0.5, 1]
                // after rounding.
                var worn = new JArray();
                foreach (var piece in pieces)
                {
                    worn.Add(Saves.Round(piece.Condition));
                }
                state ??= new JObject();
                state["worn"] = worn;
            }
            // Colours are added only when the caller asks for the full form and at least one set
            // is not plain white.
            if (full && Colours(thing) is { } colours)
            {
                state ??= new JObject();
                state["colours"] = colours;
            }
            return state;
        }

        /// <summary>
        /// The clothing's colours as per-set colour lists; a set that is all white is
        /// carried as nothing. Null when every set is all white.
        /// </summary>
        static JArray Colours(GameObject thing)
        {
            var sets = thing.GetComponentsInChildren<ClothingColors>(true);
            JArray outer = null;
            var personalised = false;
            for (var i = 0; i < sets.Length; i++)
            {
                var parts = new JArray();
                var white = true;
                foreach (var part in sets[i].parts)
                {
                    // A missing part is read as white. Codes are six hex digits with no "#".
                    var code = ColorUtility.ToHtmlStringRGB(part != null ? (Color32)part.color : new Color32(255, 255, 255, 255));
                    white &= code == "FFFFFF";
                    parts.Add(code);
                }
                outer ??= new JArray();
                // A white set becomes a JSON null rather than being dropped, so the indexes still
                // line up with the sets. Sets [white, red/white] give [null, ["FF0000","FFFFFF"]].
                outer.Add(white ? JValue.CreateNull() : parts);
                personalised |= !white;
            }
            // With no sets, or only white ones, the result is null.
            return personalised ? outer : null;
        }

        /// <summary>Write a saved state back onto a thing - the loose form of what an
        /// authority does to a weapon it holds.</summary>
        public static void Apply(GameObject thing, JToken state)
        {
            // A null thing, or a state that is not a JSON object, leaves everything untouched.
            if (thing == null || state is not JObject data)
            {
                return;
            }
            var firearm = thing.GetComponentInChildren<Firearm>(true);
            if (firearm != null)
            {
                // The ammo token is passed even when "gun" is absent.
                firearm.RestoreAmmo(data["gun"]);
            }
            // The quiver is touched only when "held" was saved. A saved load list wins over the
            // bare count, and pairs that are not exactly two entries long are dropped.
            if (data["held"] != null)
            {
                var quiver = thing.GetComponentInChildren<Quiver>(true);
                if (quiver != null)
                {
                    // Which loads it carried and what each was; without the list only the
                    // count is restored.
                    if (data["loads"] is JArray loads)
                    {
                        var decoded = new List<(Player.ItemData item, int count)>();
                        foreach (var load in loads)
                        {
                            if (load is JArray pair && pair.Count == 2)
                            {
                                decoded.Add((Content.Item((string)pair[0]), (int)pair[1]));
                            }
                        }
                        quiver.SetLoads(decoded);
                    }
                    else
                    {
                        quiver.SetCount((int)data["held"]);
                    }
                }
            }
            var torch = thing.GetComponentInChildren<TorchWeapon>(true);
            // The flame changes only when its lit state disagrees with the save. A lit torch with
            // "out" present is put out, and an unlit one without it is lit.
            if (torch != null && torch.Flame != null &&  torch.Flame.IsLit == (data["out"] != null))
            {
                torch.Flame.SetLit(data["out"] == null);
            }
            if (data["saber"] != null &&
                thing.GetComponentInChildren<Lightsaber>(true) is { } saber)
            {
                saber.SetCrystal((Lightsaber.Crystal)(int)data["saber"]);
            }
            if (thing.TryGetComponent<ItemPickup>(out var item))
            {
                // A data lookup that finds nothing keeps the item's current data. The amount is
                // set only when "n" was saved.
                var data_ = Content.Item((string)data["item"]);
                if (data_ != null)
                {
                    item.SetData(data_);
                }
                if (data["n"] != null)
                {
                    item.SetAmount((uint)data["n"]);
                }
                if (data["inst"] != null)
                {
                    // The entry is stored under its saved id through Instances.Table.Put, and the
                    // handle it returns becomes the item's instance.
                    var entry = InstanceTable.ReadEntry(data["inst"], out var id);
                    if (entry != null)
                    {
                        item.SetInstance(Instances.Table.Put(id, entry));
                    }
                }
            }
            if (data["hp"] != null && thing.TryGetComponent<Shield>(out var shield))
            {
                shield.SetHealth((float)data["hp"]);
                if (data["plant"] != null)
                {
                    shield.PlantHere((float)data["plant"]);
                }
            }
            if (thing.TryGetComponent<WeaponPickup>(out _))
            {
                var weapon = thing.GetComponentInChildren<ProceduralWeapon>(true);
                // Clothing text goes through ComposedWeapon.Ensure, which runs only if
                // WeaponState.Read calls the lambda. A non-null warning is logged and the weapon
                // keeps its current look.
                var warning = WeaponState.Read(
                    data,
                    text => ComposedWeapon.Ensure(thing).Apply(text),
                    weapon != null ? weapon.UnpackEdge : null
                );
                if (warning != null)
                {
                    Debug.LogWarning($"[save] {thing.name}: {warning} - left as it is");
                }
                if (weapon != null)
                {
                    // Wear is unpacked only when "wear" is a JSON string, matching the packed code
                    // State writes.
                    if (data["wear"] is JValue { Type: JTokenType.String } wear)
                    {
                        Player.WeaponWear.Of(weapon).Unpack((string)wear);
                    }
                }
            }
            if (data["worn"] is JArray worn)
            {
                var pieces = thing.GetComponentsInChildren<ArmorPiece>(true);
                // Conditions are matched by index to the child order State used; extra entries or
                // extra pieces are ignored.
                for (var i = 0; i < pieces.Length && i < worn.Count; i++)
                {
                    pieces[i].SetCondition((float)worn[i]);
                }
            }
            if (data["colours"] is JArray outer)
            {
                var sets = thing.GetComponentsInChildren<ClothingColors>(true);
                for (var i = 0; i < sets.Length && i < outer.Count; i++)
                {
                    // A null entry stands for an all-white set and is skipped, so that set keeps
                    // whatever colours it has now.
                    if (outer[i] is not JArray parts)
                    {
                        continue;
                    }
                    for (var k = 0; k < sets[i].parts.Count && k < parts.Count; k++)
                    {
                        if (sets[i].parts[k] != null &&
                            ColorUtility.TryParseHtmlString("#" + (string)parts[k], out var colour))
                        {
                            sets[i].parts[k].color = colour;
                        }
                    }
                    // Each set is applied after its parts are recoloured.
                    sets[i].Apply();
                }
            }
        }

        /// <summary>A state reduced to the bytes a transaction carries; null for nothing to say.</summary>
        public static byte[] Pack(JObject state) =>
            state != null ? System.Text.Encoding.UTF8.GetBytes(state.ToString(Newtonsoft.Json.Formatting.None)) : null;

        /// <summary>
        /// Null or empty bytes and unreadable JSON both give null, so one bad pickup costs only its
        /// own state.
        /// </summary>
        public static JObject Unpack(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return null;
            }
            try
            {
                return JObject.Parse(System.Text.Encoding.UTF8.GetString(data));
            }
            catch (Newtonsoft.Json.JsonReaderException)
            {
                // A damaged pickup is one pickup's loss.
                return null;
            }
        }

        /// <summary>
        /// Put a thing down where a player carried it to: the gun drops with its ammo and
        /// heading, the shield at its feet, a worn piece comes off.
        /// </summary>
        public static void Lay(GameObject thing, Vector2 at, float angle, bool dropped = true)
        {
            // Only the first matching component type is dropped, in the order weapon, item,
            // shield, armour piece.
            if (thing.TryGetComponent<WeaponPickup>(out var weapon))
            {
                weapon.Drop(at);
            }
            else if (thing.TryGetComponent<ItemPickup>(out var item))
            {
                item.Lay(at, dropped: dropped);
            }
            else if (thing.TryGetComponent<Shield>(out var shield))
            {
                if (shield.Owner != null)
                {
                    shield.Drop();
                }
                // The shield is dropped only when someone owns it, then its flight is stopped
                // either way.
                FlyingPart.Halt(thing.transform);
            }
            else if (thing.TryGetComponent<ArmorPiece>(out var piece))
            {
                // The position is set first so LooseArmor.Drop works from the target height. The
                // piece is detached when it is still in an Outfit or has no LooseArmor yet.
                thing.transform.position = at;
                if (thing.GetComponentInParent<Outfit>() != null || !thing.TryGetComponent<LooseArmor>(out _))
                {
                    LooseArmor.Drop(piece, at.y, Vector2.zero, 0f);
                }
                FlyingPart.Halt(thing.transform);
            }
            // Every path, including a thing with none of the components above, ends with the
            // transform at the target position and angle in degrees about z.
            thing.transform.SetPositionAndRotation(at, Quaternion.Euler(0f, 0f, angle));
            if (thing.TryGetComponent<Rigidbody2D>(out var body))
            {
                // The 2D body gets the same pose and zero velocity, so physics neither pulls it
                // back to an old pose nor carries it off.
                body.position = at;
                body.rotation = angle;
                body.linearVelocity = Vector2.zero;
                body.angularVelocity = 0f;
            }
        }
    }

}
