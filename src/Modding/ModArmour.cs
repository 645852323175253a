using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Player;
using UnityEngine;

namespace Modding
{
    // A piece of armour brought in by a mod, always built on one of the base game's pieces.
    //
    // "base" is the id of one of our pieces. It is copied, and whatever the mod does not give
    // stays the base's: a picture the mod leaves out keeps the base's sprites only where it
    // wraps a flipper that was given one; any other flipper is blanked or taken off.
    //
    //   {
    //     "name": "bonearmour",
    //     "base": "basekit",                     // one of our pieces, by its id
    //     "title": "Bone armour",                // optional: the name the piece shows
    //     "description": "...",                  // optional: its description
    //     "icon": "icon.png",                    // optional: else the main picture's down sprite
    //     "picture": "bone.png",                 // optional: a sheet for the main flipper, cut
    //                                            // the way its own sprites are cut
    //     "pictures": {                          // optional: per flipper, by the ids Slots gives
    //       "Head": "head.png"
    //     },
    //     "piece": { ... }                       // optional: any other field of the ArmorPiece,
    //                                            // set through ModFields.Apply
    //   }
    public static class ModArmour
    {
        // The id of the piece's own flipper; every other flipper goes by its game object's name.
        public const string MainPicture = "picture";

        /// <summary>
        /// Builds a new piece under holder from the mod entry e and hands back the base's id in
        /// from. Throws ModProblem when "base" is missing or is not a base-game piece.
        /// </summary>
        public static GameObject Make(Mods.Mod mod, JObject e, Transform holder, out string from)
        {
            string name = ModRead.Name(e);
            from = ModRead.Text(e, "base")
                ?? throw new ModProblem("needs a \"base\": the piece of ours it starts from");
            GameObject prefab = Saving.Content.Prefab("thing/" + from);
            // A non-null Mods.BaseOf marks a piece that is itself built on another, and such a
            // piece is refused as a base.
            if (prefab == null || prefab.GetComponentInChildren<ArmorPiece>(true) == null
                || Mods.BaseOf(from) != null)
            {
                throw new ModProblem("\"" + from + "\" is not one of our pieces (the ModKit lists them)");
            }
            GameObject copy = Object.Instantiate(prefab, holder);
            // For example, mod "bones" with the name "bonearmour" gives "bones.bonearmour".
            copy.name = mod.Id + "." + name;
            try
            {
                Fill(mod, e, copy, name, fresh: true);
            }
            catch
            {
                // The half-filled copy is removed (at the frame's end) before the problem goes on,
                // so a failed entry leaves no piece under holder.
                Object.Destroy(copy);
                throw;
            }
            return copy;
        }

        // "change": the same fields, on a piece that already exists. Title and description are
        // only touched when given.
        public static void Change(Mods.Mod mod, JObject e, GameObject go)
        {
            // The name used for the default title and for messages comes back from the object's
            // name.
            Fill(mod, e, go, Saving.Content.Bare(go.name), fresh: false);
        }

        private static void Fill(Mods.Mod mod, JObject e, GameObject go, string name, bool fresh)
        {
            ArmorPiece piece = go.GetComponentInChildren<ArmorPiece>(true);
            // A new piece always gets a title, falling back to the spaced name. On a change, only
            // a given title replaces the old one.
            if (fresh || ModRead.Text(e, "title") != null)
            {
                piece.displayName = ModRead.Text(e, "title") ?? ModRead.Spaced(name);
            }
            if (fresh || ModRead.Text(e, "description") != null)
            {
                // A new piece with no description gets an empty one, not the base's.
                piece.description = ModRead.Text(e, "description") ?? "";
            }
            Sprite main = Pictures(mod, e, go, piece);
            string icon = ModRead.Text(e, "icon");
            if (icon != null)
            {
                Texture2D picture = mod.Picture(icon);
                // The second argument is the picture's centre in pixels, e.g. (16, 16) for a 32×32
                // picture.
                piece.icon = ModPictures.Whole(picture,
                    new Vector2(picture.width, picture.height) * 0.5f, 24f, go.name + " icon");
            }
            else if (main != null)
            {
                // With no icon given, a new main picture's down sprite serves. With neither, the
                // base's icon stays.
                piece.icon = main;
            }
            // Runs last, so fields under "piece" override the title, description and icon set
            // above.
            ModFields.Apply(piece, e["piece"], name + " \"piece\"", mod.Problems, mod);
        }

        // All of what a piece's own "picture" and "pictures" say, over the sprites it has.
        // Returns the main flipper's new down sprite, if it was given one.
        private static Sprite Pictures(Mods.Mod mod, JObject e, GameObject go, ArmorPiece piece)
        {
            string main = ModRead.Text(e, MainPicture);
            JObject named = e["pictures"] as JObject;
            // Nothing given: the base's sprites and colours are left exactly as they are, and
            // nothing is blanked or removed.
            if (main == null && named == null)
            {
                return null;
            }
            var usable = Slots(go);
            var given = new Dictionary<DirectionFlipper, string>();
            var known = new List<string>();
            foreach ((string id, DirectionFlipper slot) in usable)
            {
                known.Add(id);
                // The top-level "picture" goes first. A "picture" key inside "pictures" is used
                // only when the top-level one is absent.
                if (id == MainPicture && main != null)
                {
                    given[slot] = main;
                }
                else if (named?[id] is JValue v && v.Type == JTokenType.String)
                {
                    given[slot] = (string)v;
                }
            }
            if (named != null)
            {
                foreach (var p in named.Properties())
                {
                    // Unknown ids are only reported, not fatal; the message lists the ids the base
                    // does have.
                    if (!known.Contains(p.Name))
                    {
                        mod.Problems.Add(go.name + ": the base has no picture \"" + p.Name
                            + "\" - it has " + string.Join(", ", known));
                    }
                }
            }
            Sprite first = null;
            foreach ((string id, DirectionFlipper slot) in usable)
            {
                if (given.TryGetValue(slot, out string path))
                {
                    Texture2D sheet = mod.Picture(path);
                    // Each direction is cut the way the base's sprite for it is cut. A direction
                    // the base has no sprite for stays empty.
                    slot.down = Cut(sheet, slot.down, go.name + " down");
                    slot.left = Cut(sheet, slot.left, go.name + " left");
                    slot.right = Cut(sheet, slot.right, go.name + " right");
                    slot.up = Cut(sheet, slot.up, go.name + " up");
                    if (slot.TryGetComponent(out SpriteRenderer renderer))
                    {
                        renderer.sprite = slot.down;
                        // White clears any tint the base carried, so the new sheet shows its own
                        // colours.
                        renderer.color = Color.white;
                    }
                    if (id == MainPicture)
                    {
                        first = slot.down;
                    }
                }
                else if (slot != null && !Holds(slot, given))
                {
                    // A flipper given nothing is blanked where it is the piece itself, and
                    // taken off otherwise.
                    if (slot.gameObject == go || slot.gameObject == piece.gameObject)
                    {
                        Blank(slot);
                    }
                    else
                    {
                        // Destroyed at once so Collect below no longer finds it. Any flipper under
                        // it goes too and comes up null later in this loop, which the slot != null
                        // checks skip.
                        Object.DestroyImmediate(slot.gameObject);
                    }
                }
                else if (slot != null)
                {
                    // Reached for a flipper given nothing that holds one that was given a picture:
                    // it stays as a parent but shows nothing itself.
                    Blank(slot);
                }
            }
            // The game's own colours were for its sprites: recollect the ones that survived,
            // and leave out any part left with no picture at all.
            ClothingColors colors = go.GetComponentInChildren<ClothingColors>(includeInactive: true);
            if (colors != null)
            {
                colors.Collect();
                // TrueForAll is true on an empty list, so a part with no renderers at all is
                // dropped too.
                colors.parts.RemoveAll(p => p.renderers.TrueForAll(r => r == null || r.sprite == null));
            }
            return first;
        }

        // A piece's flippers, each with the id a mod names it by: "picture" for the piece's own
        // flipper (or the first one when the piece has none), else its game object's name.
        public static List<(string id, DirectionFlipper slot)> Slots(GameObject go)
        {
            var into = new List<(string, DirectionFlipper)>();
            ArmorPiece worn = go.GetComponentInChildren<ArmorPiece>(true);
            DirectionFlipper[] all = go.GetComponentsInChildren<DirectionFlipper>(true);
            // The ArmorPiece's flipper counts only when it sits on the same object. Otherwise the
            // first one found in hierarchy order is the main one.
            DirectionFlipper main = worn != null ? worn.GetComponent<DirectionFlipper>() : null;
            if (main == null && all.Length > 0)
            {
                main = all[0];
            }
            foreach (DirectionFlipper slot in all)
            {
                // Ids come from object names, so two flippers with one name share an id and both
                // take the same "pictures" entry. A child object itself named "picture" takes the
                // main picture too.
                into.Add((slot == main ? MainPicture : slot.gameObject.name, slot));
            }
            return into;
        }

        private static Sprite Cut(Texture2D sheet, Sprite like, string name)
        {
            if (like == null)
            {
                // With no base sprite there is nothing to cut by, so this direction stays empty.
                return null;
            }
            return ModPictures.CutLike(sheet, like, name);
        }

        // Whether a flipper that was given a picture sits below this one.
        private static bool Holds(DirectionFlipper f, Dictionary<DirectionFlipper, string> given)
        {
            foreach (DirectionFlipper other in given.Keys)
            {
                // IsChildOf is also true for the flipper itself, hence other != f. A given flipper
                // at any depth below counts, not just a direct child.
                if (other != f && other.transform.IsChildOf(f.transform))
                {
                    return true;
                }
            }
            return false;
        }

        private static void Blank(DirectionFlipper f)
        {
            f.down = f.left = f.right = f.up = null;
            if (f.TryGetComponent(out SpriteRenderer r))
            {
                r.sprite = null;
                // The renderer is turned off, not removed, so the object and its children stay.
                r.enabled = false;
            }
        }
    }
}
