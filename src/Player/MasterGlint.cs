using Audio;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// A brief star of light at the blade's tip while a master's weapon
    /// swings, and a larger one when it strikes. It lives a fraction of a
    /// second and follows the blade's tip while it lives.
    /// </summary>
    public sealed class MasterGlint : MonoBehaviour
    {
        /// <summary>
        /// Lifetimes are in seconds of Time.time.
        /// </summary>
        const float Life = 0.32f;
        const float BurstLife = 0.22f;

        static Sprite _star;
        ProceduralWeapon _weapon;
        SpriteRenderer _art;
        float _born;
        float _life;
        float _size;

        /// <summary>A glint and a draw sound at the blade's tip when a swing begins.</summary>
        public static void Swung(MeleeWeapon weapon)
        {
            // The glint is a visual burst; nothing about play reads it.
            if (weapon == null || Core.Headless.Active) return;
            // A swing glint is drawn at size 1, and a strike glint at size 1.8 with a shorter
            // life. Only the swing plays a sound.
            Make(weapon, Life, 1f);
            SoundSets.Play("World/Weapon/Draw", weapon.BladeTip, 0.55f, 10f, 1.18f, AudioBus.Combat);
        }

        /// <summary>And bursts at whatever it strikes.</summary>
        public static void Struck(MeleeWeapon weapon)
        {
            if (weapon == null || Core.Headless.Active) return;
            Make(weapon, BurstLife, 1.8f);
        }

        static void Make(MeleeWeapon weapon, float life, float size)
        {
            // Never saved.
            var go = new GameObject("Master Glint")
                { hideFlags = HideFlags.DontSave };
            go.transform.position = weapon.BladeTip;
            var glint = go.AddComponent<MasterGlint>();
            glint._weapon = weapon;
            glint._life = life;
            glint._size = size;
            glint._born = Time.time;
            glint._art = go.AddComponent<SpriteRenderer>();
            glint._art.sprite = Star();
            glint._art.sortingLayerName = "Effects";
            glint._art.sortingOrder = 6;
        }

        void LateUpdate()
        {
            var t = (Time.time - _born) / _life;
            // If the weapon is destroyed, its glint goes with it.
            if (t >= 1f || _weapon == null)
            {
                Destroy(gameObject);
                return;
            }
            // LateUpdate runs after animation, so this is the tip's position for the current
            // frame.
            transform.position = _weapon.BladeTip;
            // A star that bursts then narrows to a point.
            var grow = t < 0.15f ? t / 0.15f : 1f - (t - 0.15f) / 0.85f;
            transform.localScale = Vector3.one * (_size * (0.6f + 0.6f * grow));
            // Turns a total of 45 degrees over its life.
            transform.rotation = Quaternion.Euler(0f, 0f, 45f * t);
            // The alpha stays full while grow is above 1/1.2, from t ≈ 0.125 to t ≈ 0.29.
            _art.color = new Color(1f, 0.96f, 0.82f, Mathf.Clamp01(grow * 1.2f));
        }

        /// <summary>A small four-pointed star, hard-edged and pixel-crisp.</summary>
        static Sprite Star()
        {
            // One star texture is made on first use and shared by all glints.
            if (_star != null) return _star;
            // An odd size puts a single texel at the centre, index 7.
            const int dim = 15;
            var texture = new Texture2D(dim, dim, TextureFormat.RGBA32, false)
                { filterMode = FilterMode.Point, hideFlags = HideFlags.DontSave };
            var pixels = new Color32[dim * dim];
            for (var y = 0; y < dim; y++)
            for (var x = 0; x < dim; x++)
            {
                var dx = Mathf.Abs(x - dim / 2);
                var dy = Mathf.Abs(y - dim / 2);
                // Two crossing bars, brightest at the centre, with a mote on
                // each diagonal next to the centre.
                float reach = 0f;
                // The arms fade toward the tips. With dim/2+1 = 8, the tip texel at distance 7
                // gets 1 − 7/8 = 0.125.
                if (dx == 0 || dy == 0) reach = 1f - Mathf.Max(dx, dy) / (float)(dim / 2 + 1);
                else if (dx == 1 && dy == 1) reach = 0.7f;
                // The centre and its four neighbours are always fully opaque.
                if (dx + dy <= 1) reach = 1f;
                pixels[y * dim + x] = new Color32(255, 255, 255,
                    (byte)(Mathf.Clamp01(reach) * 255f));
            }
            texture.SetPixels32(pixels);
            texture.Apply();
            // At 32 pixels per unit, the 15-pixel star is about 0.47 units wide at scale 1.
            _star = Sprite.Create(texture, new Rect(0, 0, dim, dim),
                new Vector2(0.5f, 0.5f), 32f);
            _star.hideFlags = HideFlags.DontSave;
            return _star;
        }
    }
}
