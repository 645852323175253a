using System;
using System.Collections.Generic;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// The tool shown in a job spot's hand while the job is worked - the same
    /// thing the worker holds. A spot with its own tool gives the name by hand;
    /// the rest are read off the spot's task and what it is called.
    /// </summary>
    public static class WorkTools
    {
        static readonly Dictionary<string, (Sprite head, Sprite beater)> Pictures
            = new Dictionary<string, (Sprite, Sprite)>();

        /// <summary>Cleared on start-up, so a session without a domain reload begins with none.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => Pictures.Clear();

        /// <summary>
        /// The tool for the spot - the thing set in its hand - and, for a flail,
        /// its beater. Each tool's pictures are read from its prefab once and kept.
        /// </summary>
        public static Sprite For(Spot spot, out Sprite end)
        {
            end = null;
            if (spot == null) return null;
            // A spot's own tool picture wins outright and never comes with a beater, so end stays
            // null for it.
            if (spot.held != null) return spot.held;
            string thing = Thing(spot);
            if (thing == null) return null;
            // Failures are kept too: a missing prefab stores a pair of nulls, and that name is
            // never looked up again this session.
            if (!Pictures.TryGetValue(thing, out var pair))
                Pictures[thing] = pair = Take(thing);
            end = pair.beater;
            return pair.head;
        }

        static string Thing(Spot spot)
        {
            // A set tool is trimmed and lower-cased, so " Axe " matches; an unlisted tool gives
            // null without falling back to the task.
            switch (string.IsNullOrEmpty(spot.tool) ? Named(spot) : spot.tool.Trim().ToLowerInvariant())
            {
                case "axe": return "Hatchet";
                // A hammer is the smith's hammer only at an anvil, by what the spot needs or what
                // it is called.
                case "hammer": return spot.needs == "anvil" || spot.Called == "anvil" ? "SmithHammer" : "Hammer";
                case "sledge": return "SledgeHammer";
                case "broadaxe": return "BeardedAxe";
                case "mallet": return "Mallet";
                case "cleaver": return "Cleaver";
                case "shovel": case "spade": return "Shovel";
                case "hoe": return "Hoe";
                case "flail": return "Flail";
                case "pitchfork": case "fork": return "Pitchfork";
                case "sickle": return "Sickle";
                case "scythe": return "Scythe";
                case "pick": return "Pickaxe";
                default: return null;
            }
        }

        static string Named(Spot spot)
        {
            if (spot.needs == "flail" || spot.Called == "thresh") return "flail";
            switch (spot.task)
            {
                case Spot.Task.Hammer: return "hammer";
                case Spot.Task.Chop: return "axe";
                case Spot.Task.Dig: return "spade";
                // Only tending goes through Sweep here; a broom sweeps by hand.
                case Spot.Task.Sweep: return spot.Called == "tend" || spot.use == Spot.Use.TendAnimal
                                          ? "pitchfork" : null;
                default: return null;
            }
        }

        static (Sprite head, Sprite beater) Take(string thing)
        {
            var asset = Saving.Content.Prefab("thing/" + thing);
            if (asset == null) return (null, null);
            var weapon = asset.GetComponentInChildren<ProceduralWeapon>(true);
            // The weapon's own sprite is preferred; otherwise the first SpriteRenderer, inactive
            // children included.
            SpriteRenderer picture = weapon != null && weapon.weaponSprite != null
                ? weapon.weaponSprite
                : asset.GetComponentInChildren<SpriteRenderer>(true);
            var head = picture != null ? picture.sprite : null;
            return (head, thing == "Flail" && head != null ? Beater(head) : null);
        }

        /// <summary>The top part of a picture - the flail's own head.</summary>
        static Sprite Beater(Sprite handle)
        {
            try
            {
                // A packed sprite sits somewhere in an atlas, so its place in the texture is used,
                // since the cut is taken from the texture itself.
                Rect r = handle.packed ? handle.textureRect : handle.rect;
                // At least 4 pixels; a 50-pixel-tall flail gives a 21-pixel head.
                float length = Mathf.Max(4f, Mathf.Round(r.height * 0.42f));
                // Cut from the top edge down, pivoted at its top centre so it hangs from that
                // point.
                Rect cut = new Rect(r.x, r.yMax - length, r.width, length);
                // Any failure here gives no beater, and the flail shows as its one picture.
                return Sprite.Create(handle.texture, cut, new Vector2(0.5f, 1f),
                    handle.pixelsPerUnit, 0, SpriteMeshType.FullRect);
            }
            catch (Exception) { return null; }
        }
    }
}
