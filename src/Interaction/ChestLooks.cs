using System.Collections.Generic;
using RP.Glue;
using Storage;
using Modding;
using UI.Pixel;
using UnityEngine;

namespace Interaction
{
    /// <summary>
    /// The closed and open sprites of Resources/Storage/Chests, so a
    /// chest that asks for one by name gets one. Key
    /// <see cref="StorageKinds.SpriteName"/>.
    /// </summary>
    public static class ChestLooks
    {
        /// <summary>Its folder under Resources.</summary>
        public const string Sheet = "Storage/Chests";

        /// <summary>
        /// Built on first use from every sprite in the folder. A later sprite with the same name
        /// replaces an earlier one.
        /// </summary>
        static Dictionary<string, Sprite> _sprites;

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            _sprites = null;
            // The paints come from the sprites, so both caches are cleared together.
            Pictures.Clear();
        }

        /// <summary>The closed (<paramref name="open"/>false) or open sprite of a kind, null where the sheet has none.</summary>
        public static Sprite Sprite(ContainerKind kind, bool open)
        {
            if (_sprites == null)
            {
                _sprites = new Dictionary<string, Sprite>();
                foreach (var s in ModResources.LoadAll<Sprite>(Sheet))
                    _sprites[s.name] = s;
                // The empty dictionary is kept, so the folder is not read again and this warns
                // once per session.
                if (_sprites.Count == 0)
                    UnityEngine.Debug.LogWarning("[storage] Resources/" + Sheet +
                        " has no sprites (run ArtTools/chestgen.py)");
            }

            return _sprites.TryGetValue(StorageKinds.SpriteName(kind, open), out var found) ? found : null;
        }

        static readonly Dictionary<string, PixelPaint> Pictures = new Dictionary<string, PixelPaint>();

        /// <summary>
        /// The same art as paint, for something that has no sprite to
        /// show: the closed or the open one, null only where the sprite
        /// is missing.
        /// </summary>
        public static PixelPaint Picture(ContainerKind kind, bool open)
        {
            var name = StorageKinds.SpriteName(kind, open);
            if (Pictures.TryGetValue(name, out var paint))
                return paint;
            var sprite = Sprite(kind, open);
            paint = sprite != null ? PixelUI.Pixels(sprite) : null;
            // A missing sprite is cached as null too, so it is not looked up again.
            Pictures[name] = paint;
            return paint;
        }
    }
}
