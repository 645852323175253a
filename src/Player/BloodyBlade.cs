using System.Collections.Generic;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// Blood on a weapon: a blade that wounds is wetted (Wet), a stain that lands on its sprite goes
    /// on the blade (Splash), and the blade shows it darkened toward blood until it dries.
    /// </summary>
    [RequireComponent(typeof(ProceduralWeapon))]
    public class BloodyBlade : MonoBehaviour
    {
        [Tooltip("Seconds a fully wet blade takes to dry.")]
        [Min(1f)] public float dryTime = 90f;

        [Tooltip("How far the wettest blade is darkened toward blood."), Range(0f, 1f)]
        public float showing = 0.45f;

        /// <summary>How wet it is, 0 to 1.</summary>
        public float Wetness { get; private set; }

        ProceduralWeapon _weapon;
        SpriteRenderer _look;
        Color _dry = Color.white;

        static readonly Dictionary<SpriteRenderer, BloodyBlade> BySprite = new Dictionary<SpriteRenderer, BloodyBlade>();

        /// <summary>Wets the weapon's blade by a blow of this force, about 1 for a full wound.</summary>
        public static void Wet(ProceduralWeapon weapon, float amount)
        {
            if (weapon == null || amount <= 0f) return;
            if (!weapon.TryGetComponent(out BloodyBlade blade)) blade = weapon.gameObject.AddComponent<BloodyBlade>();
            blade.Add(amount * 0.5f);
        }

        /// <summary>A stain on a weapon's sprite wets that blade instead. False when the surface is no blade.</summary>
        public static bool Splash(SpriteRenderer surface, Vector2 world, int radius)
        {
            if (surface == null) return false;
            if (!BySprite.TryGetValue(surface, out BloodyBlade blade) || blade == null)
            {
                var weapon = surface.GetComponentInParent<ProceduralWeapon>();
                if (weapon == null || weapon.weaponSprite != surface) return false;
                if (!weapon.TryGetComponent(out blade)) blade = weapon.gameObject.AddComponent<BloodyBlade>();
            }
            blade.Add(0.15f * (radius + 1));
            return true;
        }

        void Awake()
        {
            _weapon = GetComponent<ProceduralWeapon>();
            _look = _weapon.weaponSprite;
            if (_look != null)
            {
                _dry = _look.color;
                BySprite[_look] = this;
            }
        }

        void OnDisable()
        {
            if (_look != null) _look.color = _dry;
        }

        void OnDestroy()
        {
            if (_look != null) BySprite.Remove(_look);
        }

        void Add(float amount)
        {
            Wetness = Mathf.Clamp01(Wetness + amount);
            Show();
        }

        void Update()
        {
            if (Wetness <= 0f) return;
            Wetness = Mathf.Max(0f, Wetness - Time.deltaTime / dryTime);
            Show();
        }

        void Show()
        {
            if (_look == null) return;
            Color blood = Blood.Deep;
            _look.color = Color.Lerp(_dry, new Color(blood.r, blood.g, blood.b, _dry.a), Wetness * showing);
        }
    }
}
