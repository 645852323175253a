using System;
using System.Collections.Generic;
using Firearms;
using MyBox;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Player;
using Saving;
using UnityEngine;

namespace Modding
{
    /// <summary>
    /// The weapons of a mod, read from its description.
    ///
    /// "weapons": { "Pistol": { "picture": "pistol.png", "grip": [67, 36], "shot": { "colour": "#ffb000" } } }
    ///
    /// A new weapon names the weapon of ours it starts from ("base") and changes what it lists;
    /// a change to one of our weapons leaves what it does not name as it was.
    /// </summary>
    public static class ModWeapons
    {
        /// <summary>
        /// How far, in world units, a melee strike reaches past the tip of the picture.
        /// </summary>
        const float PastTip = 0.05f;

        /// <summary>The keys a "shot" block may hold; any other key is written down as a problem.</summary>
        public static readonly string[] ShotKeys =
        {
            "colour", "core", "length", "width", "glow", "light", "lightStrength",
            "picture", "smoke", "cases", "burst", "sparks", "scorch", "debris"
        };

        public static GameObject Make(Mods.Mod mod, JObject e, Transform holder, out string from)
        {
            string name = ModRead.Name(e);
            from = ModRead.Text(e, "base")
                ?? throw new ModProblem("needs a \"base\": the weapon of ours it starts from");

            // The base must be one of our own weapons, not another mod's.
            GameObject prefab = Content.Prefab("thing/" + from);
            if (prefab == null || prefab.GetComponentInChildren<WeaponPickup>(true) == null
                || Mods.BaseOf(from) != null)
                throw new ModProblem("\"" + from + "\" is not one of our weapons (the ModKit lists them)");

            GameObject go = UnityEngine.Object.Instantiate(prefab, holder);
            go.name = mod.Id + "." + name;
            try
            {
                // A new weapon gets a title and description even where it gives none. A change
                // leaves what it does not name as it was.
                Fill(mod, e, go, name, true);
            }
            catch
            {
                // A half-filled clone must not stay under the holder once the load has failed.
                // Destroy takes effect at the end of the frame.
                UnityEngine.Object.Destroy(go);
                throw;
            }

            return go;
        }

        /// <summary>A change: a weapon the game gave, told what to look like differently.</summary>
        public static void Change(Mods.Mod mod, JObject e, GameObject go)
        {
            Fill(mod, e, go, Content.Bare(go.name), false);
        }

        static void Fill(Mods.Mod mod, JObject e, GameObject go, string name, bool fresh)
        {
            WeaponPickup pickup = go.GetComponentInChildren<WeaponPickup>(true);
            ProceduralWeapon weapon = go.GetComponentInChildren<ProceduralWeapon>(true);
            WeaponDamage damage = go.GetComponentInChildren<WeaponDamage>(true);

            string picture = ModRead.Text(e, "picture");

            // Name and description go on the pickup, and a new weapon never keeps the base's.
            if (fresh || ModRead.Text(e, "title") != null)
                pickup.displayName = ModRead.Text(e, "title") ?? ModRead.Spaced(name);
            if (fresh || ModRead.Text(e, "description") != null)
                pickup.description = ModRead.Text(e, "description") ?? "";

            // An icon cut for one picture would show the wrong weapon once the picture changes.
            if (fresh || picture != null)
                pickup.icon = null;

            // The picture in the hand, laid so the named grip pixel is where the hand holds it.
            if (picture != null)
            {
                if (weapon == null || weapon.weaponSprite == null)
                    throw new ModProblem("\"" + name + "\" has no picture in the hand to replace");
                Picture(mod, e, picture, weapon, damage, pickup);
            }

            // The icon, pivoted at its middle.
            string icon = ModRead.Text(e, "icon");
            if (icon != null)
            {
                Texture2D cut = mod.Picture(icon);
                pickup.icon = ModPictures.Whole(cut,
                    new Vector2(cut.width, cut.height) * 0.5f, 40f, go.name + " icon");
            }

            // The magazine: a sprite on the gun. Its pixels-per-unit is kept, so the picture keeps the game's size.
            string magazine = ModRead.Text(e, "magazine");
            if (magazine != null)
            {
                if (!(weapon is Firearm gun) || gun.magazine == null)
                    throw new ModProblem(
                        "\"" + name + "\" has no magazine: \"magazine\" is for a gun with one");
                Texture2D cut = mod.Picture(magazine);
                // With no sprite on the magazine yet, 40 is used.
                float ppu = gun.magazine.sprite != null ? gun.magazine.sprite.pixelsPerUnit : 40f;
                gun.magazine.sprite = ModPictures.Whole(cut,
                    new Vector2(cut.width, cut.height) * 0.5f, ppu, go.name + " magazine");
            }

            // The numbers: whatever they are called, found by name, broken written out.
            ModFields.Apply(weapon, e["weapon"], name + " \"weapon\"", mod.Problems, mod);
            ModFields.Apply(damage, e["hit"], name + " \"hit\"", mod.Problems, mod);
            ModFields.Apply(pickup, e["pickup"], name + " \"pickup\"", mod.Problems, mod);

            // The shot: what a gun's trail looks like, kept in a ShotLook on the gun.
            Shot(mod, e, weapon, name);

            // How hot the gun runs, kept in a GunHeat on the gun.
            Heat(mod, e, weapon, name);

            // Its sounds, a slot at a time; a slot the weapon's kind does not have is written down
            // with the slots it does.
            Sounds(mod, e, weapon, name);

            // A grenade or a shield generator, added if the weapon lacks one.
            Thrown(mod, e, go, name);
        }

        static void Shot(Mods.Mod mod, JObject e, ProceduralWeapon weapon, string name)
        {
            if (!(e["shot"] is JToken shot) || shot.Type == JTokenType.Null)
                return;
            if (!(shot is JObject keys))
                throw new ModProblem(
                    "\"shot\" is { \"colour\": \"#ff4030\", \"length\": 18, ... }");
            if (!(weapon is Firearm gun))
                throw new ModProblem("\"" + name + "\" is not a gun: \"shot\" is for guns");

            if (!gun.TryGetComponent(out ShotLook look))
                look = gun.gameObject.AddComponent<ShotLook>();

            // Each key left out keeps the look's current value. The ranges passed to Number bound
            // each value, and RoundToInt makes length, width and sparks whole.
            look.colour = ModRead.Colour(keys, "colour") ?? look.colour;
            look.core = ModRead.Colour(keys, "core") ?? look.core;
            look.length = Mathf.RoundToInt(ModRead.Number(keys, "length", 1, 128) ?? look.length);
            look.width = Mathf.RoundToInt(ModRead.Number(keys, "width", 1, 16) ?? look.width);
            look.glow = ModRead.Flag(keys, "glow") ?? look.glow;
            look.light = ModRead.Number(keys, "light", 0, 12) ?? look.light;
            look.lightStrength = ModRead.Number(keys, "lightStrength", 0, 8) ?? look.lightStrength;
            look.burst = ModRead.Number(keys, "burst", 0, 3) ?? look.burst;
            look.sparks = Mathf.RoundToInt(ModRead.Number(keys, "sparks", 0, 32) ?? look.sparks);
            look.scorch = ModRead.Flag(keys, "scorch") ?? look.scorch;
            look.debris = ModRead.Flag(keys, "debris") ?? look.debris;

            // The trail's own picture.
            if (ModRead.Text(keys, "picture") is string f)
            {
                // Pivoted at the far end of what is drawn, halfway up it.
                Texture2D cut = mod.Picture(f);
                RectInt body = ModPictures.Opaque(cut);
                // A picture with no drawn pixel has no far end to pivot on.
                if (body.width == 0)
                    throw new ModProblem("\"" + f + "\" is empty");
                // xMax is one past the last drawn column, so xMax - 0.5 is the middle of that
                // column.
                look.picture = ModPictures.Whole(cut,
                    new Vector2(body.xMax - 0.5f, body.y + body.height * 0.5f), 40f,
                    gun.name + " shot");
            }
            // "smoke": false turns off the gun's smoke and blast; "cases" sets whether it throws cases.
            if (ModRead.Flag(keys, "smoke") == false)
            {
                gun.smokePerRound = 0;
                gun.blast = 0;
            }
            if (ModRead.Flag(keys, "cases") is bool cases)
                gun.ejectsCases = cases;

            // Unknown keys are only written down. The known ones are already applied.
            foreach (var key in keys.Properties())
                if (Array.IndexOf(ShotKeys, key.Name) < 0)
                    mod.Problems.Add(name + " \"shot\": nothing called \"" + key.Name + "\" - "
                        + string.Join(", ", ShotKeys));
        }

        static void Heat(Mods.Mod mod, JObject e, ProceduralWeapon weapon, string name)
        {
            if (!(e["heat"] is JToken heat) || heat.Type == JTokenType.Null)
                return;
            if (!(weapon is Firearm gun))
                throw new ModProblem("\"" + name + "\" is not a gun: \"heat\" is for guns");

            if (!gun.TryGetComponent(out GunHeat glow))
                glow = gun.gameObject.AddComponent<GunHeat>();

            ModFields.Apply(glow, heat, name + " \"heat\"", mod.Problems, mod);
        }

        static void Thrown(Mods.Mod mod, JObject e, GameObject go, string name)
        {
            JObject nade = Block(e, "grenade");
            if (nade != null)
            {
                if (!go.TryGetComponent(out Grenade grenade))
                    grenade = go.AddComponent<Grenade>();
                grenade.colour = ModRead.Colour(nade, "colour") ?? grenade.colour;
                grenade.blink = ModRead.Colour(nade, "blink") ?? grenade.blink;
                var blasts = new List<AudioClip>();
                var sound = nade["sound"];
                // "sound" may be one file or a list; anything else gives no sounds.
                foreach (var token in sound is JArray list ? list
                    : sound != null && sound.Type == JTokenType.String ? new JArray(sound) : new JArray())
                {
                    // A sound that does not load is written down only when the game is not
                    // headless.
                    if (token.Type == JTokenType.String && mod.Sound((string)token) is AudioClip clip)
                        blasts.Add(clip);
                    else if (!Core.Headless.Active)
                        mod.Problems.Add(name + " \"grenade\": no sound \"" + token + "\"");
                }
                // Kept under the mod's id and the weapon's name, even when the list is empty.
                grenade.sound = Player.Blasts.Keep(mod.Id + "." + name, blasts.ToArray());
                // Every other key lands on the grenade's fields by name.
                ModFields.Apply(grenade, Without(nade, "colour", "blink", "sound"),
                    name + " \"grenade\"", mod.Problems, mod);
            }

            JObject shield = Block(e, "shield");
            if (shield != null)
            {
                if (!go.TryGetComponent(out ShieldGenerator gen))
                    gen = go.AddComponent<ShieldGenerator>();
                gen.colour = ModRead.Colour(shield, "colour") ?? gen.colour;
                // Unlike the colour, a missing "up" or "down" clears the sound rather than keeping
                // the base's.
                gen.upSound = ModRead.Text(shield, "up") is string up ? mod.Sound(up) : null;
                gen.downSound = ModRead.Text(shield, "down") is string down ? mod.Sound(down) : null;
                // Every other key lands on the shield's fields by name.
                ModFields.Apply(gen, Without(shield, "colour", "up", "down"),
                    name + " \"shield\"", mod.Problems, mod);
            }
        }

        static JObject Block(JObject e, string key)
        {
            JToken token = e[key];
            // A missing or null block is skipped, but any other kind of value is a problem.
            if (token == null || token.Type == JTokenType.Null)
                return null;
            return token as JObject
                ?? throw new ModProblem("\"" + key + "\" must be { ... }");
        }

        /// <summary>A copy of the block without the keys the caller already read out.</summary>
        static JObject Without(JObject given, params string[] keys)
        {
            // A copy, so the mod's own description keeps every key.
            var c = (JObject)given.DeepClone();
            foreach (string key in keys)
                c.Remove(key);
            return c;
        }

        static void Sounds(Mods.Mod mod, JObject e, ProceduralWeapon weapon, string name)
        {
            if (!(e["sounds"] is JToken token) || token.Type == JTokenType.Null)
                return;
            if (!(token is JObject slots))
                throw new ModProblem(
                    "\"sounds\" is { \"shot\": \"shot.wav\", \"swing\": [\"a.ogg\", \"b.ogg\"] }");
            if (weapon == null)
                throw new ModProblem("\"" + name + "\" has nothing to give sounds to");

            // Which slots are allowed follows the kind of weapon.
            bool gun = weapon is Firearm;
            bool saber = weapon.GetComponent<Lightsaber>() != null;

            if (!weapon.TryGetComponent(out WeaponSounds sounds))
                sounds = weapon.gameObject.AddComponent<WeaponSounds>();

            foreach (var entry in slots.Properties())
            {
                // A slot is allowed if it is a gun slot on a gun, or a swing slot on anything
                // else, or a saber slot on a lightsaber.
                if (!(Array.IndexOf(WeaponSounds.Slots, entry.Name) >= 0 && WeaponSounds.ForGuns(entry.Name) == gun
                    || saber && Array.IndexOf(WeaponSounds.SaberSlots, entry.Name) >= 0))
                {
                    var wants = new List<string>(Array.FindAll(WeaponSounds.Slots,
                        slot => WeaponSounds.ForGuns(slot) == gun));
                    if (saber)
                        wants.AddRange(WeaponSounds.SaberSlots);
                    mod.Problems.Add(name + " \"sounds\": no \"" + entry.Name + "\" for "
                        + (gun ? "a gun" : saber ? "a lightsaber" : "a weapon swung") + " - "
                        + string.Join(", ", wants));
                    continue;
                }

                var files = new List<string>();
                // Entries in a list that are not text are dropped without a word. A value that is
                // neither text nor a list gives an empty slot.
                if (entry.Value.Type == JTokenType.String)
                    files.Add((string)entry.Value);
                else if (entry.Value is JArray list)
                    foreach (var file in list)
                        if (file.Type == JTokenType.String)
                            files.Add((string)file);

                var clips = new List<AudioClip>();
                foreach (var file in files)
                {
                    // One bad file is written down, and the rest of the slot still loads.
                    try
                    {
                        AudioClip clip = mod.Sound(file);
                        if (clip != null)
                            clips.Add(clip);
                    }
                    catch (ModProblem ex)
                    {
                        mod.Problems.Add(name + " \"sounds\": " + ex.Message);
                    }
                }

                // The slot is always replaced, so an empty list clears it.
                sounds[entry.Name] = clips.ToArray();
            }
        }

        static void Picture(Mods.Mod mod, JObject e, string file, ProceduralWeapon weapon, WeaponDamage hit,
            WeaponPickup pickup)
        {
            Texture2D texture = mod.Picture(file);
            SpriteRenderer render = weapon.weaponSprite;
            Sprite old = render.sprite;
            float ppu = old != null ? old.pixelsPerUnit : 40;
            Transform holder = render.transform;

            // Where the hand holds it, in the sprite's own units.
            Vector2 grasp = weapon.mainGrip != null
                ? (Vector2)holder.InverseTransformPoint(weapon.mainGrip.position)
                : Vector2.zero;

            Vector2Int? at = ModRead.Pixel(e, "grip");
            // The old pivot only fits a picture of the same size, so any other size must name its
            // grip.
            if (at == null && (old == null || old.rect.width != texture.width || old.rect.height != texture.height))
                throw new ModProblem("needs a \"grip\": the pixel the hand holds, [x, y] from the picture's top left");
            // With no "grip", the old pivot is kept: centre minus grasp * ppu gives back
            // old.pivot. With an old pivot of (10, 5), a grasp of (0.5, 0.25) and 40 ppu, the
            // centre is (30, 15) and the pivot is (10, 5) again.
            Vector2 centre = at != null
                ? ModPictures.Centre(at.Value, texture.height)
                : old.pivot + grasp * ppu;

            // The pivot puts the grip pixel under the hand; pixels of the picture are turned into
            // world points through the holder, whatever it is parented under.
            Vector2 pivot = centre - grasp * ppu;
            // Takes a pixel's centre to a world point, the same way the sprite is laid.
            Vector3 At(Vector2Int pixel) => holder.TransformPoint(
                ((ModPictures.Centre(pixel, texture.height) - pivot) / ppu));
            // Takes a pixel edge, not a centre, to a world point, so a box from body corners
            // covers whole pixels.
            Vector3 Corner(float x, float y) => holder.TransformPoint(
                (new Vector2(x, y) - pivot) / ppu);

            render.sprite = ModPictures.Whole(texture, pivot, ppu, weapon.gameObject.name);

            // The picture is the whole weapon: the base's sheathed and scabbard pictures go.
            weapon.sheathedSprite = null;
            weapon.scabbardSprite = null;

            // Ignored on a weapon with no off-hand grip.
            if (ModRead.Pixel(e, "offGrip") is Vector2Int at2 && weapon.offGrip != null)
                weapon.offGrip.position = At(at2);

            RectInt body = ModPictures.Opaque(texture);
            if (body.width == 0)
                throw new ModProblem("\"" + file + "\" is empty");

            // The pickup box around what is drawn, and, if the weapon has a strike, the strike:
            // along the "edge" line when one is given, or for a melee weapon out to its tip.
            if (pickup.pickupCollider is CapsuleCollider2D box)
                Fit(box, Corner(body.xMin, body.yMin), Corner(body.xMax, body.yMax));

            CapsuleCollider2D strike = hit != null ? hit.GetComponent<CapsuleCollider2D>() : null;
            // Without a strike capsule, only the pickup box is refitted.
            if (strike == null)
                return;

            JToken width = e["edgeWidth"];
            // Only the far end and the width are used; the far end is offset minus half the
            // straight part.
            var (farCentre, _, old_width) = Ends(strike);
            // "edgeWidth" is in pixels and becomes units here. Anything that is not a number keeps
            // the old strike's width.
            float targetWidth = width != null && (width.Type == JTokenType.Integer || width.Type == JTokenType.Float)
                ? (float)width / ppu : old_width;

            if (ModRead.Line(e, "edge") is { } edge)
                Lay(strike, At(edge.Item1), At(edge.Item2), targetWidth);
            else if (weapon is MeleeWeapon)
            {
                // A melee weapon's strike reaches the top of its picture. If the old strike's end
                // lies behind the tip or hardly short of it, the strike starts a third of the way
                // from the hand instead.
                Vector2 tip = (Vector2)Corner(centre.x, body.yMax);
                // The old far end is in the strike's own units, and the tip and anchor are world
                // points.
                var strikeWorld = (Vector2)strike.transform.TransformPoint(farCentre);
                var anchor = weapon.mainGrip != null ? (Vector2)weapon.mainGrip.position : (Vector2)holder.position;
                // A dot product of zero or less means the old end lies at or beyond the tip.
                // Otherwise the end must lie 0.1 short of the tip's distance from the hand. With a
                // tip 2 units from the anchor, the strike then starts 0.7 out.
                if (Vector2.Dot(tip - strikeWorld, tip - anchor) <= 0
                    || (tip - anchor).magnitude < (strikeWorld - anchor).magnitude + 0.1f)
                    strikeWorld = Vector2.Lerp(anchor, tip, 0.35f);
                // The far end is carried PastTip beyond the tip, along the strike's own line.
                Lay(strike, strikeWorld, tip + (tip - strikeWorld).normalized * ModWeapons.PastTip, targetWidth);
            }
        }

        // The two ends of a capsule's long axis, in its own units, and its full width.
        static (Vector2 far, Vector2 near, float width) Ends(CapsuleCollider2D c)
        {
            bool upright = c.direction == CapsuleDirection2D.Vertical;
            float width = upright ? c.size.x : c.size.y;
            // A capsule shorter than its width is a circle, so the straight part never goes below
            // zero. With a size of (0.2, 1.0) upright, the width is 0.2 and the ends are 0.4
            // either side of the offset.
            float half = Mathf.Max(0, ((upright ? c.size.y : c.size.x) - width) * 0.5f);
            Vector2 half2 = upright ? Vector2.up * half : Vector2.right * half;
            return (c.offset - half2, c.offset + half2, width);
        }

        /// <summary>
        /// A capsule laid between two points at a width: upright or lying by which way the line
        /// runs more, its length the line's extent that way plus the width.
        /// </summary>
        static void Lay(CapsuleCollider2D c, Vector3 from, Vector3 to, float width)
        {
            Vector2 a = c.transform.InverseTransformPoint(from);
            Vector2 b = c.transform.InverseTransformPoint(to);
            Vector2 d = b - a;
            // An even run goes upright.
            bool down = Mathf.Abs(d.y) >= Mathf.Abs(d.x);
            c.direction = down ? CapsuleDirection2D.Vertical : CapsuleDirection2D.Horizontal;
            c.offset = (a + b) * 0.5f;
            // The width is added once because each rounded end reaches width / 2 past its point.
            // For a = (0, 0), b = (0.1, 1) and width 0.2, the capsule is upright, its offset is
            // (0.05, 0.5) and its size is (0.2, 1.2). The lesser extent of the line is dropped.
            c.size = down
                ? new Vector2(width, Mathf.Abs(d.y) + width)
                : new Vector2(Mathf.Abs(d.x) + width, width);
        }

        /// <summary>A capsule laid over a rectangle given by two opposite corners.</summary>
        static void Fit(CapsuleCollider2D c, Vector3 corner, Vector3 opposite)
        {
            Vector2 a = c.transform.InverseTransformPoint(corner);
            Vector2 b = c.transform.InverseTransformPoint(opposite);
            // Each side is at least 0.12 units, so a one-pixel-wide picture still gets a box to
            // pick up.
            var size = new Vector2(Mathf.Max(Mathf.Abs(b.x - a.x), 0.12f), Mathf.Max(Mathf.Abs(b.y - a.y), 0.12f));
            c.direction = size.y >= size.x ? CapsuleDirection2D.Vertical : CapsuleDirection2D.Horizontal;
            c.offset = (a + b) * 0.5f;
            c.size = size;
        }
    }
}
