using Audio;
using Core;
using Player;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Firearms
{
    // The heat of the barrel, for every gun: it rises with each shot and
    // falls again once the gun has rested a moment. At full heat the gun
    // locks and vents until it has cooled to a point.
    //
    // The glow is a copy of the gun's own sprite drawn in front of it with
    // a heat shader, and a small light sits at the muzzle when it runs hot.
    [RequireComponent(typeof(Firearm))]
    public class GunHeat : MonoBehaviour
    {
        /// <summary>
        /// Shader property ids are looked up once by name and reused by every glow.
        /// </summary>
        private static readonly int HeatId = Shader.PropertyToID("_Heat");
        private static readonly int MuzzleId = Shader.PropertyToID("_Muzzle");
        private static readonly int ReachId = Shader.PropertyToID("_Reach");
        private static readonly int RectId = Shader.PropertyToID("_Rect");
        private static readonly int LockedId = Shader.PropertyToID("_Locked");

        // Heat each shot adds; 1 is overheated.
        [Tooltip("Heat each shot adds; 1 is overheated.")]
        [Range(0f, 1f)] public float perShot = .06f;
        // Heat it loses a second once it is cooling.
        [Tooltip("Heat it loses a second once it is cooling.")]
        [Min(0f)] public float cooling = .4f;
        // Seconds after a shot before it starts to cool.
        [Tooltip("Seconds after a shot before it starts to cool.")]
        [Min(0f)] public float coolDelay = .35f;
        // Overheated, it fires again once it has cooled to this.
        [Tooltip("Overheated, it fires again once it has cooled to this.")]
        [Range(0f, 1f)] public float unlockAt = .3f;
        // Locked, it cools this much faster - venting.
        [Tooltip("Locked, it cools this much faster - venting.")]
        [Min(0f)] public float ventBoost = 1.3f;
        // How far back from the muzzle the glow spreads at full heat.
        [Tooltip("How far back from the muzzle the glow spreads at full heat, as a share of the gun's length.")]
        [Range(.05f, 1f)] public float reach = .65f;
        // The little light round the muzzle at full heat; 0 for none.
        [Tooltip("Units of light round the muzzle when white hot; 0 for none.")]
        [Min(0f)] public float light = 1.6f;

        public float Heat { get; private set; }
        public bool Locked { get; private set; }

        private Firearm _gun;
        private SpriteRenderer _glow;
        private Light2D _lamp;
        private MaterialPropertyBlock _block;
        /// <summary>
        /// A gun that has never fired counts as long rested.
        /// </summary>
        private float _sinceShot = 99f;
        private static Material _material;

        private void Awake()
        {
            _gun = GetComponent<Firearm>();
        }

        // Called for each shot fired. At full heat it locks and vents once.
        public void Shot()
        {
            // Any call, even while locked, restarts the cool delay.
            _sinceShot = 0f;
            Heat = Mathf.Min(1f, Heat + perShot);
            // The gun locks and vents only on the shot that reaches 1. With perShot 0.06, a cold
            // gun locks on its 17th shot: 16 shots give 0.96 and the 17th is capped at 1.
            if (Heat >= 1f && !Locked) { Locked = true; Vent(); }
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            _sinceShot += dt;
            if (_sinceShot >= coolDelay && Heat > 0f)
                Heat = Mathf.Max(0f, Heat - cooling * (Locked ? 1f + ventBoost : 1f) * dt);
            // Checked after this frame's cooling, so it unlocks in the same frame it cools enough.
            if (Locked && Heat <= unlockAt) Locked = false;
            // Heat and locking still run here, and only the drawing is skipped.
            if (Headless.Active) return;   // the host has no barrel to paint
            Draw();
        }

        private void Vent()
        {
            if (Headless.Active) return;
            AudioClip vent = WeaponSounds.Own(_gun, "vent");
            if (vent != null)
                AudioManager.SpawnSound(vent, transform.position, true, _gun.soundRange,
                    1f, true, .9f, 1.1f, 1f, false, true, null, 1f,
                    AudioBus.Combat, false, false);
        }

        // The glow, kept in time with the gun: the same sprite, flipped the
        // same way, drawn in front of it with the heat passed to its shader.
        private void Draw()
        {
            SpriteRenderer gun = _gun.weaponSprite;
            // Glow and light are hidden when barely warm or when the gun sprite is not showing.
            if (Heat <= .02f || gun == null || gun.sprite == null || !gun.enabled
                || !gun.gameObject.activeInHierarchy)
            {
                if (_glow != null) _glow.enabled = false;
                if (_lamp != null) _lamp.enabled = false;
                return;
            }
            // The glow objects are made on the first hot frame.
            if (_glow == null) Make(gun);
            _glow.sprite = gun.sprite;
            _glow.flipX = gun.flipX;
            _glow.flipY = gun.flipY;
            _glow.enabled = true;
            // The frame the gun is showing, in texture space.
            Sprite s = gun.sprite;
            Rect r = s.textureRect;
            float tw = s.texture.width, th = s.texture.height;
            // The muzzle as a share of the frame width, taken at the pixel centre. Pixel 23 on a
            // 32-wide frame gives 0.734. The Max keeps a zero width from dividing by zero.
            float muzzle = Mathf.Clamp01((_gun.muzzlePixel.x + .5f) / Mathf.Max(1f, s.rect.width));
            _block ??= new MaterialPropertyBlock();
            // The block is read back first, so values set on the renderer elsewhere are kept.
            _glow.GetPropertyBlock(_block);
            _block.SetFloat(HeatId, Heat);
            _block.SetFloat(MuzzleId, muzzle);
            _block.SetFloat(ReachId, reach);
            _block.SetFloat(LockedId, Locked ? 1f : 0f);
            // The frame's place in the atlas as 0..1 shares. A 32 by 16 frame at (64, 0) in a 256
            // by 64 texture gives (.25, 0, .125, .25).
            _block.SetVector(RectId, new Vector4(r.x / tw, r.y / th, r.width / tw, r.height / th));
            _glow.SetPropertyBlock(_block);

            if (_lamp != null)
            {
                // The light starts at heat 0.35 and is full at 1, so 0.675 gives 0.5.
                float fade = Mathf.Clamp01((Heat - .35f) / .65f);   // no glow, no light
                // Locked, it flickers between 0.65 and 1.15 about 1.4 times a second.
                float on = Locked ? .9f + .25f * Mathf.Sin(Time.time * 9f) : .9f;
                _lamp.enabled = light > 0f && fade > 0f;
                _lamp.pointLightOuterRadius = light;
                _lamp.intensity = fade * on;
                _lamp.color = Color.Lerp(new Color(1f, .3f, .05f), new Color(1f, .8f, .4f), fade);
                _lamp.transform.position = _gun.MuzzlePoint;
            }
        }

        // The glow on the gun's sprite, and the lamp at the muzzle if it has one.
        private void Make(SpriteRenderer gun)
        {
            // One material is shared by every gun. Without the heat shader resource it falls back
            // to Sprites/Default.
            if (_material == null)
            {
                Shader shader = Resources.Load<Shader>("Guns/HeatGlow");
                _material = new Material(shader != null ? shader : Shader.Find("Sprites/Default")) { name = "Heat Glow" };
            }
            GameObject made = new GameObject("Heat Glow");
            // A child of the gun sprite at no offset, so it covers the sprite exactly and follows
            // it.
            made.transform.SetParent(gun.transform, false);
            _glow = made.AddComponent<SpriteRenderer>();
            _glow.sharedMaterial = _material;
            _glow.sortingLayerName = "Effects";   // in front of the gun
            _glow.sortingOrder = 30;

            // Read only here, so raising light above 0 after the glow is made adds no light.
            if (light > 0f)
            {
                GameObject lit = new GameObject("Heat Light");
                // Hung on this object, not the sprite. Its place is set to the muzzle every frame.
                lit.transform.SetParent(transform, false);
                _lamp = lit.AddComponent<Light2D>();
                _lamp.lightType = Light2D.LightType.Point;
                _lamp.pointLightInnerRadius = .1f;
                _lamp.falloffIntensity = .7f;
                _lamp.shadowsEnabled = false;
                _lamp.enabled = false;
            }
        }

        private void OnDisable()
        {
            // Update stops while disabled, so glow and light are hidden here or they would stay
            // on.
            if (_glow != null) _glow.enabled = false;
            if (_lamp != null) _lamp.enabled = false;
        }

        private void OnDestroy()
        {
            // The glow hangs under the gun sprite, which need not be under this object. The light
            // is a child here and goes with it.
            if (_glow != null) Destroy(_glow.gameObject);
        }
    }
}
