using Core;
using Modding;
using UnityEngine;

namespace Environment
{
    /// Stump sprites for felled trees, cut from the Trees/Stumps sheet. The normal map comes from
    /// Trees/Stumps_n when that sheet is there. Each stump has a plain version and a version with
    /// shoots, and both are built once and then cached.
    public static class TreeStumps
    {
        public static UnityEngine.Sprite Of(int art, bool shoots)
        {
            // Out-of-range art and headless runs return null before anything is loaded.
            if (art < 0 || art >= StumpArt.Stumps.Length || Headless.Active)
            {
                return null;
            }

            // The flag is set before loading, so a missing sheet is tried and warned about only
            // once. Later calls stop at the null check below.
            if (!_tried)
            {
                _tried = true;
                _sheet = ModResources.Load<Texture2D>("Trees/Stumps");
                _bumps = ModResources.Load<Texture2D>("Trees/Stumps_n");
                _plain = new UnityEngine.Sprite[StumpArt.Stumps.Length];
                _shoots = new UnityEngine.Sprite[StumpArt.Stumps.Length];
                if (_sheet == null)
                {
                    Debug.LogWarning("[Trees] no stump sheet in Resources/Trees/Stumps: felled trees are drawn as the foot of their trunk, thinned ones show no stump");
                }
            }

            if (_sheet == null)
            {
                return null;
            }

            UnityEngine.Sprite[] cache = shoots ? _shoots : _plain;
            if (cache[art] != null)
            {
                return cache[art];
            }

            StumpArt.Stump tag = StumpArt.Stumps[art];
            RectInt baked = shoots ? tag.shoots : tag.rect;
            int footMost = shoots ? tag.shootsFoot : tag.foot;

            // The rects are given for a 1024 x 548 sheet and are scaled to the loaded sheet's size.
            float scale = _sheet.width / 1024f;
            float verticalScale = _sheet.height / 548f;
            Rect window = new Rect(baked.x * scale, baked.y * verticalScale, baked.width * scale, baked.height * verticalScale);

            // The pivot sits at the foot column and the low row as fractions of the rect, which
            // scaling leaves unchanged. A zero width centres the pivot and a zero height puts it
            // at the bottom.
            Vector2 pivot = new Vector2(baked.width > 0 ? (float)footMost / baked.width : 0.5f, baked.height > 0 ? (float)tag.low / baked.height : 0f);
            SecondarySpriteTexture[] normals = _bumps != null
                ? new[] { new SecondarySpriteTexture { name = "_NormalMap", texture = _bumps } }
                : System.Array.Empty<SecondarySpriteTexture>();
            // Multiplying by scale keeps the world size the same on any sheet. A 2048-wide sheet
            // gives scale 2 and 64 pixels per unit.
            UnityEngine.Sprite made = UnityEngine.Sprite.Create(_sheet, window, pivot, PixelsPerUnit * scale, 0u, SpriteMeshType.FullRect, Vector4.zero, false, normals);
            made.name = (shoots ? "Stump Shoots " : "Stump ") + art;
            // The sprite is made at run time, so it is kept out of anything saved.
            made.hideFlags = HideFlags.DontSave;
            cache[art] = made;
            return made;
        }

        /// The stump's half height in units, or 0 for an unknown art.
        public static float Half(int art) => art >= 0 && art < StumpArt.Stumps.Length ? StumpArt.Stumps[art].half / PixelsPerUnit : 0f;

        /// <summary>
        /// Without a domain reload, statics survive between play sessions. This clears the cached
        /// textures and sprites so they are loaded again.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _sheet = null;
            _bumps = null;
            _tried = false;
            _plain = null;
            _shoots = null;
        }

        private static Texture2D _sheet;
        private static Texture2D _bumps;
        private static bool _tried;
        private static UnityEngine.Sprite[] _plain;
        private static UnityEngine.Sprite[] _shoots;
        private const float PixelsPerUnit = 32f;
    }
}
