/*
 * Answers the store catalog's questions for a merchant's goods: plain item ids go to the game's
 * store catalog, while "thing/" ids are answered from the named prefab. Thing reads a prefab once
 * into its info, sprite and whether the sprite must be turned, and Info and Icon both draw on that
 * cache. Icon also caches the finished picture per id. Both caches are static and are emptied at
 * subsystem registration.
 */
using System.Collections.Generic;
using RP.Items;
using Storage;
using UI.Pixel;
using UnityEngine;

namespace Interaction
{
    // The MERCHANT's catalog: the same Info/Icon lookup as the game's store catalog,
    // with things answered from the prefab itself. A THING (thing/<id>) is the prefab - what it is called,
    // its description, and the icon the game already draws it with (a weapon's sprite is turned to lie diagonally).
    public sealed class MerchantCatalog : IStoreCatalog
    {
        public static readonly MerchantCatalog Shared = new MerchantCatalog();

        static readonly Dictionary<string, (StoreItemInfo Info, Sprite Sprite, bool Tilted)> Things =
            new Dictionary<string, (StoreItemInfo, Sprite, bool)>(System.StringComparer.Ordinal);
        static readonly Dictionary<string, PixelPaint> Pictures = new Dictionary<string, PixelPaint>(System.StringComparer.Ordinal);

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { Things.Clear(); Pictures.Clear(); }

        public StoreItemInfo Info(string id, ItemTag tag)
        {
            var info = MerchantBook.IsThing(id) ? Thing(id).Info : StorageCatalog.Game.Info(id, tag);
            // Every id is reported with a max stack of 9999, whatever its catalog entry or Thing's
            // info says.
            info.MaxStack = 9999;
            return info;
        }

        public static PixelPaint Icon(string id, ItemTag tag)
        {
            if (!MerchantBook.IsThing(id)) return StorageCatalog.Icon(id, tag);
            if (Pictures.TryGetValue(id, out var cached)) return cached;
            var (_, sprite, tilted) = Thing(id);
            var paint = sprite != null ? PixelUI.Pixels(sprite) : null;
            if (paint != null && tilted)
            {
                // The square must hold the sprite turned 45 degrees, which spans about 0.707 × (W
                // + H), plus 2 pixels of margin; a 16×8 sprite gives ceil(24 × 0.7072) + 2 = 19.
                var size = Mathf.CeilToInt((paint.W + paint.H) * 0.7072f) + 2;
                var turned = new PixelPaint(size, size);
                PixelDraw.Rotated(turned, paint, size * 0.5f, size * 0.5f, -45f);
                paint = turned;
            }
            // A null picture is cached too, so a thing with no sprite is not looked up again.
            Pictures[id] = paint;
            return paint;
        }

        static (StoreItemInfo Info, Sprite Sprite, bool Tilted) Thing(string id)
        {
            if (Things.TryGetValue(id, out var known)) return known;
            var prefab = Saving.Content.Prefab(id);
            var pickup = prefab != null ? prefab.GetComponent<Player.WeaponPickup>() : null;
            var name = id.Substring(MerchantBook.ThingPrefix.Length);
            // The price is Ref with no merchant, so no ware's own REF applies here.
            var info = new StoreItemInfo
            {
                Name = pickup != null ? pickup.DisplayName : name,
                Description = pickup != null ? pickup.description ?? "" : "",
                Kg = 0f,
                MaxStack = 1,
                Price = MerchantBook.Ref(null, id, default),
            };
            var sprite = pickup != null ? pickup.icon : null;
            var tilted = false;
            // Only when the pickup has no icon: a procedural weapon's icon, else the first
            // SpriteRenderer's sprite, inactive children included. Any sprite found this way is
            // marked tilted, so Icon turns it.
            if (sprite == null && prefab != null)
            {
                var weapon = prefab.GetComponentInChildren<Player.ProceduralWeapon>(true);
                var renderer = weapon == null ? prefab.GetComponentInChildren<SpriteRenderer>(true) : null;
                sprite = weapon != null ? weapon.Icon : renderer != null ? renderer.sprite : null;
                tilted = sprite != null;
            }
            Things[id] = (info, sprite, tilted);
            return (info, sprite, tilted);
        }
    }
}
