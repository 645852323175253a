using System;
using System.Collections.Generic;
using Games;
using Modding;
using Player;
using RP.Weapons;
using UnityEngine;

namespace RP.Glue
{
    /// <summary>
    /// What a built weapon looks like: its parts composed into one texture under one prefab's
    /// geometry, the moment the engine asks how it is drawn.
    /// </summary>
    public static class WeaponLooks
    {
        /// <summary>A built weapon's composed sprites and the edge taken from them.</summary>
        public sealed class Look
        {
            public string Key;
            public Sprite Drawn;
            public Sprite Sheathed;
            public Sprite Scabbard;
            public Games.WeaponEdges.Blade Edge;
        }

        /// <summary>
        /// Keyed by look key; a null entry records a build whose look failed.
        /// </summary>
        static readonly Dictionary<string, Look> Cache = new Dictionary<string, Look>(StringComparer.Ordinal);
        static readonly Dictionary<string, Pixels> Parts = new Dictionary<string, Pixels>(StringComparer.Ordinal);
        static readonly List<Texture2D> Made = new List<Texture2D>();

        /// <summary>Cleared at each play start, so the looks are composed again on first use.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Cache.Clear();
            Parts.Clear();
            Made.Clear();
        }

        /// <summary>The weapon parts of the loaded data.</summary>
        public static RP.Weapons.PartsBook Book => RpItemRegistry.Data.Weapons;

        /// <summary>How many looks are cached.</summary>
        public static int Count => Cache.Count;

        /// <summary>The build's looks, composed once per look key on the prefab's geometry.
        /// Null for a build that is not a sword, has no frame, or whose look could not be made -
        /// its prefab's sprites serve then.</summary>
        public static Look For(WeaponBuild b, Sprite prefabSprite)
        {
            if (b == null || b.Kind != BuildKind.Sword) return null;
            string key = b.LookKey;
            // A cached null also hits, so a failed look is not tried again until the next reset.
            if (Cache.TryGetValue(key, out Look hit)) return hit;

            PartsBook book = Book;
            BladeFrame frame = book.Frame(b.Blade.Id);
            // A missing frame is not cached and is looked up again on every call.
            if (frame == null) return null;
            try
            {
                // Headless looks carry only the edge; their sprites stay null.
                if (Core.Headless.Active)
                {
                    // No GPU texture to ask: the edge is taken from the mask pixels.
                    Pixels hide = WeaponComposer.Compose(book, b, WeaponComposer.Masks(book), false);
                    hit = new Look { Key = key, Edge = WeaponComposer.EdgeOf(frame.Prefab,
                        WeaponComposer.SpriteName(b, false, false), hide, frame.Edge) };
                    Cache[key] = hit;
                    return hit;
                }
                Pixels hand = WeaponComposer.Compose(book, b, Part, false);
                hit = new Look { Key = key };
                // The edge comes from the composed pixels; the pivot is the prefab sprite's
                // fraction of its rect when the sizes match, the book's otherwise.
                hit.Edge = WeaponComposer.EdgeOf(frame.Prefab,
                    WeaponComposer.SpriteName(b, false, false), hand, frame.Edge);
                Vector2 pivot = new Vector2((float)book.PivotX, (float)book.PivotY);
                float ppu = book.Ppu;
                if (prefabSprite != null)
                {
                    Rect r = prefabSprite.rect;
                    if (Mathf.RoundToInt(r.width) == frame.W && Mathf.RoundToInt(r.height) == frame.H)
                        pivot = new Vector2(prefabSprite.pivot.x / r.width, prefabSprite.pivot.y / r.height);
                    else
                        Debug.LogWarning($"[RP weapons] {frame.Prefab}'s sprite is {r.width}x{r.height}, " +
                            $"the {frame.Id} canvas {frame.W}x{frame.H}: pivot from weaponparts.json");
                    // The prefab's PPU rules the composed sprite too, so both are drawn at one
                    // size per unit.
                    ppu = prefabSprite.pixelsPerUnit;
                }
                hit.Drawn = Make(hand, WeaponComposer.SpriteName(b, false, false), pivot, ppu);
                if (b.HasScabbard)
                {
                    hit.Sheathed = Make(WeaponComposer.Compose(book, b, Part, true),
                        WeaponComposer.SpriteName(b, true, false), pivot, ppu);
                    // The scabbard alone is pivoted at its centre.
                    hit.Scabbard = Make(WeaponComposer.ScabbardAlone(book, b.Blade.Id, Part),
                        WeaponComposer.SpriteName(b, false, true), new Vector2(0.5f, 0.5f), ppu);
                }
            }
            catch (ArgumentException e)
            {
                Debug.LogWarning($"[RP weapons] {b}: not composed ({e.Message}) - it keeps its prefab's look");
                hit = null;
            }
            Cache[key] = hit;
            return hit;
        }

        /// <summary>The inventory icon of a build's weapon: a sword's composed look when there is
        /// one, else its prefab's icon, else its prefab's art.</summary>
        public static Sprite Icon(WeaponBuild b)
        {
            string id = WeaponRules.PrefabOf(Book, b);
            // No prefab id means no prefab, so the icon can end up null.
            GameObject prefab = id != null ? Saving.Content.Prefab("thing/" + id) : null;
            var weapon = prefab != null ? prefab.GetComponent<WeaponPickup>() : null;
            var placed = prefab != null ? prefab.GetComponentInChildren<ProceduralWeapon>(true) : null;
            Sprite art = placed != null && placed.weaponSprite != null ? placed.weaponSprite.sprite : null;
            if (b != null && b.Kind == BuildKind.Sword)
            {
                // The cache is keyed by look key only, so the first caller's prefab sprite fixes
                // the pivot and PPU.
                Look look = For(b, art);              // the prefab's geometry the look composes on
                if (look?.Drawn != null) return look.Drawn;
            }
            return weapon != null && weapon.icon != null ? weapon.icon : art;
        }

        /// <summary>A part atlas's texture as bottom-up pixels, read once; a missing or
        /// unreadable one throws.</summary>
        static Pixels Part(string sprite)
        {
            if (Parts.TryGetValue(sprite, out Pixels hit)) return hit;
            var tex = ModResources.Load<Texture2D>(Book.Folder + "/" + sprite);
            if (tex == null) throw new ArgumentException("no part sprite " + Book.Folder + "/" + sprite);
            // GetPixels32 needs a readable texture.
            if (!tex.isReadable)
                throw new ArgumentException("part sprite " + sprite + " is not readable (Read/Write in its import settings)");
            // Only successful reads are cached, so a bad part throws on every attempt.
            hit = Pixels.FromBottomUp(tex.width, tex.height, tex.GetPixels32());
            Parts[sprite] = hit;
            return hit;
        }

        /// <summary>One composed bottom-up texture as the sprite it is; texture and sprite both
        /// carry <paramref name="name"/>.</summary>
        static Sprite Make(Pixels px, string name, Vector2 pivot, float ppu)
        {
            var tex = new Texture2D(px.W, px.H, TextureFormat.RGBA32, false) { name = name };
            tex.filterMode = FilterMode.Point;          // pixel art is read unblurred
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels32(px.BottomUp());
            // No mipmaps, matching the texture created without a mip chain.
            tex.Apply(false);
            Made.Add(tex);
            var sprite = Sprite.Create(tex, new Rect(0, 0, px.W, px.H), pivot, ppu, 0, SpriteMeshType.FullRect);
            sprite.name = name;
            return sprite;
        }
    }
}
