/*
 * Turns a ProceduralWeapon into a glowing blade, with the matching sound and the combat checks for
 * it. Build makes one sprite pair per frame of blade length from the weapon's hilt. Each
 * LateUpdate moves _extend toward lit or dark, picks the frame, and drives the glow overlay, halo
 * and 2D light through Glow, then the looping sounds through Sound. Awake registers each instance
 * in the static Sabers map and must run before anything else uses it. The static helpers read that
 * map to decide whether a character holds a lit blade, whether it meets a shot, where the shot is
 * batted, and which clash, burn or deflect sound plays.
 */
using System.Collections.Generic;
using Audio;
using Core;
using static Core.Enums;
using Modding;
using MyBox;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Player
{
    [RequireComponent(typeof(ProceduralWeapon))]
    public class Lightsaber : MonoBehaviour
    {
        /// <summary>
        /// Each Crystal value is used as an index into Colours through (int)crystal, so both lists
        /// must stay in the same order and the same length.
        /// </summary>
        public enum Crystal { Blue, Green, Red, Purple, Yellow, Orange, Cyan, White }
        public static readonly Color[] Colours = new Color[]
        {
            new Color(0.25f, 0.50f, 1.00f), // blue
            new Color(0.25f, 1.00f, 0.30f), // green
            new Color(1.00f, 0.12f, 0.10f), // red
            new Color(0.72f, 0.28f, 1.00f), // purple
            new Color(1.00f, 0.85f, 0.20f), // yellow
            new Color(1.00f, 0.45f, 0.08f), // orange
            new Color(0.20f, 0.95f, 1.00f), // cyan
            new Color(0.92f, 0.94f, 1.00f), // white
        };
        /// <summary>
        /// Setting this field directly does not rebuild the sprites, because Build runs only from
        /// Awake and SetCrystal.
        /// </summary>
        public Crystal crystal;
        [Tooltip("Held out with the blade off - the hilt in hand, dark, until it is switched on.")]
        public bool switchedOff;
        [Tooltip("Seconds for the blade to run out of the hilt.")]
        public float igniteTime = 0.16f;
        [Tooltip("Seconds for it to go back in.")]
        public float retractTime = 0.50f;
        [Header("Light")]
        public float lightRadius = 3.6f;
        public float lightIntensity = 1.5f;
        [Header("Sound")]
        [Range(0f, 2f)] public float volume = 1f;
        public float soundRange = 16f;
        /// <summary>
        /// speed / swingSensitivity, clamped to 0..1, gives the swing amount, so a turn at 450
        /// deg/s counts as a full swing.
        /// </summary>
        [Tooltip("Degrees a second of turn for a swing at full (SwingSensitivity).")]
        public float swingSensitivity = 450f;
        // --- The blade ---------------------------------------------------------
        const int HiltRows = 18, Frames = 16;
        /// <summary>
        /// Pixels per world unit used to turn the blade's row count into a halo length.
        /// </summary>
        const float Ppu = 40f;
        // --- Swing sound -------------------------------------------------------
        const float Sharpness = 1.75f;
        const float MaxSwing = 3f;
        /// <summary>
        /// At full swing the hum drops by this fraction while the swing loops play.
        /// </summary>
        const float Ducking = 0.75f;
        /// <summary>
        /// A swing starts at this turn speed in degrees a second and ends below 18, so the state
        /// does not flicker at the boundary.
        /// </summary>
        const float Threshold = 20f;
        const float Transition1 = 45f;
        const float Transition2 = 160f;
        /// <summary>
        /// The two swing windows are set this many degrees apart. Transition1 and Transition2 are
        /// their widths.
        /// </summary>
        const float Separation = 180f;
        const float Level = 0.4f;
        // --- Blocking shots ----------------------------------------------------
        const float FrontArc = 80f;
        const float SideArc = 125f;
        const float SideChance = 0.55f;
        const float BackChance = 0.15f;
        // --- Shared state ------------------------------------------------------
        ProceduralWeapon _weapon;
        /// <summary>
        /// The melee and pickup references may be null, and every use checks for that.
        /// </summary>
        MeleeWeapon _melee;                      // null for a gun blade
        WeaponPickup _pickup;
        WeaponDamage _damage;                    // the blade, hurting whatever it hits
        WeaponSmear _smear;                      // the line of light it leaves while it is swung
        Sprite _hilt;                            // the hilt, as the pickup has it
        Sprite[] _full;                          // hilt + blade - what is on the weapon
        Sprite[] _core;                          // the bare beam - what the halo is drawn from
        SpriteRenderer _coreRenderer;
        SpriteRenderer _halo;
        Light2D _light;
        WorldLight.LightHeight _height;
        /// <summary>
        /// _extend reads 0 in the hilt and 1 at full length. _want is the lit state last acted on.
        /// _puttingAway holds the weapon drawn while the blade retracts during a swap.
        /// </summary>
        float _extend;                           // 0 in the hilt .. 1 out to the guard's tip
        bool  _want, _puttingAway;
        float _flash;                            // a brightening where it is striking or being turned
        /// <summary>
        /// Starts at -1, which no Crystal has, so the first Build never takes the early return.
        /// </summary>
        Crystal _builtFor = (Crystal)(-1);
        AudioSource _hum, _swingA, _swingB;
        WeaponSounds _own;
        SaberTone _humTone, _toneA, _toneB;
        /// <summary>
        /// Hum fade-in from 0 to 1, driven by Sound. It also scales the swing loops.
        /// </summary>
        float _humIn;
        float _lastAngle;
        bool  _angleKnown;
        /// <summary>
        /// Ring buffer of the last three turn speeds; _speedAt is the next slot to overwrite.
        /// </summary>
        readonly float[] _speeds = new float[3];
        int   _speedAt;
        float _speedWas;
        bool  _swinging;
        /// <summary>
        /// The two swing windows, in degrees. The mids slide down as the blade turns, and the
        /// crossfade happens where A's window crosses zero.
        /// </summary>
        float _aMid, _aWidth, _bMid, _bWidth;
        bool  _swapped;
        float _depth;
        float _pitch = 1f;
        static Material _glowMaterial;
        static Sprite   _haloSprite;
        static AudioClip _onClip, _offClip, _humClip, _lowClip, _highClip;
        static AudioClip[] _clashes, _burns;

        /// <summary>
        /// Stays true all through a retraction, until _extend reaches exactly 0.
        /// </summary>
        public bool IsLit => _extend > 0f;
        public Color Colour => Colours[(int)crystal];


        /// <summary>
        /// Registers in Sabers first, so the static helpers can find this saber, then sets up the
        /// smear and adds a SaberForce if there is none.
        /// </summary>
        void Awake()
        {
            _weapon = GetComponent<ProceduralWeapon>();
            Sabers[_weapon] = this;
            _melee  = _weapon as MeleeWeapon;
            _pickup = GetComponent<WeaponPickup>();
            _damage = GetComponentInChildren<WeaponDamage>(true);
            if (_melee != null) _melee.silentAir = true;
            _smear = GetComponent<WeaponSmear>();
            if (_smear == null) _smear = gameObject.AddComponent<WeaponSmear>();
            _smear.glow         = true;
            _smear.colourFromWeapon = false;
            _smear.opacity      = 0.75f;
            // The smear begins at HiltRows / 58 of the weapon's length.
            _smear.from         = HiltRows / 58f;
            _smear.minSpeed     = 8f;
            _smear.length       = 0.07f;
            _smear.streaks      = 9f;
            if (GetComponent<SaberForce>() == null) gameObject.AddComponent<SaberForce>();
            // Captured before LateUpdate first swaps the renderer to a built frame, so Draw always
            // copies the weapon's own hilt pixels.
            if (_weapon.weaponSprite != null) _hilt = _weapon.weaponSprite.sprite;
            Build();
        }


        /// <summary>
        /// Destroying the loops here means Ignite has to create them again when the saber is next
        /// lit.
        /// </summary>
        void OnDisable()
        {
            StopLoops();
            // Cleared so the next LateUpdate after enabling sees the change and ignites again.
            _want = false;
        }
        /// <summary>
        /// Removes the map entry only if it still points to this instance, so another Lightsaber
        /// registered later for the same weapon keeps its entry.
        /// </summary>
        void OnDestroy()
        {
            StopLoops();
            if (_weapon != null && Sabers.TryGetValue(_weapon, out var saber) && saber == this)
                Sabers.Remove(_weapon);
            if (_light != null) Destroy(_light.gameObject);
        }

        /// <summary>
        /// Build skips the work when crystal equals _builtFor and sprites exist, so choosing the
        /// same crystal again does nothing.
        /// </summary>
        public void SetCrystal(Crystal to)
        {
            crystal = to;
            Build();
        }


        /// <summary>
        /// The blade's state machine runs each frame: first the swap-away check, then the lit
        /// decision, then extension, frame choice, glow and sound.
        /// </summary>
        void LateUpdate()
        {
            var sprite = _weapon.weaponSprite;
            bool carried = _pickup == null || _pickup.IsEquipped;
            bool alive   = _weapon.player == null || _weapon.player.IsAlive;

            // Swapping away - put it back in the hilt before the new one comes out.
            if (_want && carried && alive && _weapon.enabled && _weapon.IsSheathed && !_weapon.Stowed)
                _puttingAway = true;
            // While putting away, KeepDrawn stops the weapon sheathing until the blade is fully
            // in. The state ends on a drop, death, stowing or _extend reaching 0, and Sheathe is
            // called only when still carried and alive.
            if (_puttingAway)
            {
                if (!carried || !alive || _weapon.Stowed || _extend <= 0f)
                {
                    _puttingAway = false;
                    if (carried && alive && _extend <= 0f) _weapon.Sheathe();
                }
                else _weapon.KeepDrawn(); // keeps the blade drawn until it is back in the hilt
            }

            // Lit whenever it is out and carried and alive, or while it is thrown.
            bool want = !switchedOff && !_puttingAway && ((carried && alive && _weapon.enabled && !_weapon.IsSheathed) ||
                         (_damage != null && _damage.IsThrown));
            // Ignite and Retract run only when the state changes, and never when headless, but
            // _extend still moves there so IsLit stays correct.
            if (want != _want)
            {
                _want = want;
                if (!Headless.Active)
                {
                    if (want) Ignite(); else Retract();
                }
            }

            float dt = Time.deltaTime;
            float wasExtended = _extend;
            // With igniteTime 0.16 and dt 0.016, _extend rises by 0.1 a frame and reaches 1 in
            // about ten frames.
            _extend = Mathf.MoveTowards(_extend, want ? 1f : 0f, dt / Mathf.Max(0.01f, want ? igniteTime : retractTime));

            // _extend has already advanced, so a saber without sprites still reports IsLit.
            if (sprite == null || _full == null) return;

            // A blade igniting slows as it reaches its length; going back in it runs straight.
            float shown = want ? 1f - (1f - _extend) * (1f - _extend) : _extend;
            float blade = Frames - 1;
            // shown 0.75 gives round(0.75 × 15) = 11, so frame 11.
            int frame = Mathf.Clamp(Mathf.RoundToInt(shown * blade), 0, Frames - 1);
            if (sprite.sprite != _full[frame]) sprite.sprite = _full[frame];
            // _flash falls from 1 to 0 over 0.15 s. Hiss and Deflected set it.
            _flash = Mathf.MoveTowards(_flash, 0f, dt / 0.15f);
            bool thrown = _damage != null && _damage.IsThrown;
            // A thrown blade glows at 0.45 strength, and its smear stays off.
            Glow(sprite, shown, frame, thrown ? 0.45f : 1f);
            _smear.enabled = _extend > 0.95f && !thrown;
            // Sound also runs on the frame _extend reaches 0, so the hum fade can finish.
            if (_extend > 0f || wasExtended > 0f) Sound(dt);
        }


        // --- Sprites ------------------------------------------------------------
        void Glow(SpriteRenderer sprite, float shown, int frame, float strength)
        {
            // The glow shows only when the weapon sprite itself is visible and the blade is past
            // 1% out.
            bool lit = shown > 0.01f && sprite.enabled && sprite.gameObject.activeInHierarchy;
            float rows = Rows(frame);
            float blade = -0.275f;

            // Two sines give a flicker of about ±7% on the halo alpha and the light intensity.
            float ripple = 1f + 0.04f * Mathf.Sin(Time.time * 37f) + 0.03f * Mathf.Sin(Time.time * 23f + 1f);

            _coreRenderer.enabled = lit;
            _halo.enabled         = lit;
            if (lit)
            {
                _coreRenderer.sprite = _core[frame];
                _coreRenderer.flipX = sprite.flipX;
                _coreRenderer.flipY = sprite.flipY;
                // Core alpha is 0.85 plus the flash, capped at 1, then scaled by strength.
                _coreRenderer.color = new Color(1f, 1f, 1f, Mathf.Clamp01(0.85f + _flash) * strength);

                // flipY puts the blade at the other end of the sprite, so move the glow
                // back the other way - onto the blade rather than off below the hilt.
                float sign = sprite.flipY ? -1f : 1f;
                // The halo sprite is 128 px at 64 ppu, so 2 units tall. Scaling Y by (length +
                // 0.35) / 2 makes it length + 0.35 units. At frame 15, 39 rows give length 0.975,
                // the centre y is -0.275 + 0.4875 = 0.2125, and the Y scale is about 0.66.
                float length = rows / Ppu;
                _halo.transform.localPosition = new Vector3(0f, (blade + length * 0.5f) * sign, 0f);
                _halo.transform.localScale = new Vector3(1f + _flash * 0.5f, (length + 0.35f) / 2f, 1f);
                var hue = Colour;
                hue.a = (0.55f * ripple + _flash * 0.4f) * strength;
                _halo.color = hue;
            }

            if (_light != null)
            {
                _light.enabled = lit;
                _light.transform.position = _halo.transform.position;
                _light.color     = Colour;
                // Intensity grows with extension and flicker, and a full flash multiplies it by
                // 2.5.
                _light.intensity = lightIntensity * shown * ripple * (1f + _flash * 1.5f);
                _light.pointLightOuterRadius = lightRadius * Mathf.Lerp(0.5f, 1f, shown);
                var player = _weapon.player;
                // Light height is the light's distance above the holder, at least 0.2. With no
                // holder it is a fixed 0.15.
                _height.height = player != null ? Mathf.Max(0.2f, _light.transform.position.y - player.transform.position.y) : 0.15f;
            }
        }


        /// <summary>
        /// Blade length in pixel rows rises linearly from 0 at frame 0 to 39 at frame 15. Frame 8
        /// gives round(20.8) = 21.
        /// </summary>
        static float Rows(int frame) => Mathf.Round((HiltRows + 21) * frame / (Frames - 1f));

        /// <summary>
        /// Shared by all instances and keyed by weapon. Awake adds entries and OnDestroy removes
        /// them.
        /// </summary>
        static readonly Dictionary<ProceduralWeapon, Lightsaber> Sabers = new Dictionary<ProceduralWeapon, Lightsaber>();

        // --- Sound ---------------------------------------------------------------
        WeaponSounds Own
        {
            // Looks up WeaponSounds on each call until one is found, then keeps the cached
            // reference.
            get
            {
                if (_own == null && !TryGetComponent(out _own)) return null;
                return _own;
            }
        }

        /// <summary>
        /// Picks from the weapon's own clips for the slot, falling back to the built-in clip when
        /// the slot has none.
        /// </summary>
        AudioClip Mine(string slot, AudioClip ours)
        {
            var clip = Own != null ? WeaponSounds.Pick(Own[slot]) : null;
            return clip != null ? clip : ours;
        }

        /// <summary>
        /// Loops need one fixed clip, so this takes the slot's first entry rather than a random
        /// pick.
        /// </summary>
        AudioClip First(string slot, AudioClip ours)
        {
            var clips = Own != null ? Own[slot] : null;
            if (clips == null || clips.Length == 0 || clips[0] == null) return ours;
            return clips[0];
        }

        /// <summary>
        /// True when the weapon has one-shot swing clips but no swing loops. Then no loops are
        /// made, and Swung plays the one-shots.
        /// </summary>
        bool Accents => Own != null && (Own.swing.Length != 0 || Own.swingFast.Length != 0)
                        && Own.swingLow.Length == 0 && Own.swingHigh.Length == 0;

        /// <summary>
        /// The loops are created only when none exist, so relighting during a retract reuses the
        /// running hum. Clearing _angleKnown makes the first turn reading 0 instead of a jump from
        /// a stale angle.
        /// </summary>
        void Ignite()
        {
            Clips();
            Shot(Mine("on", _onClip), 1f);
            if (_hum == null)
            {
                _hum = Loop(First("hum", _humClip), out _humTone);
                if (!Accents)
                {
                    _swingA = Loop(First("swingLow", _lowClip), out _toneA);
                    _swingB = Loop(First("swingHigh", _highClip), out _toneB);
                }
                _humIn = 0f;
            }
            _swinging = false;
            _angleKnown = false;
        }

        void Retract()
        {
            Clips();
            Shot(Mine("off", _offClip), 1f);
        }

        /// <summary>
        /// A hard swing prefers swingFast. Otherwise it uses swing, then swingFast. Nothing plays
        /// without a WeaponSounds.
        /// </summary>
        public void Swung(bool hard)
        {
            if (!IsLit || Headless.Active || Own == null) return;
            var clip = hard ? WeaponSounds.Pick(Own.swingFast) : null;
            if (clip is null) clip = WeaponSounds.Pick(Own.swing) ?? WeaponSounds.Pick(Own.swingFast);
            if (clip != null)
                AudioManager.SpawnSound(clip, transform.position, true, soundRange, volume, false, 0.9f, 1.1f, Random.Range(0.96f, 1.04f), false, true, null, 1f, AudioBus.Combat, false, false);
        }

        /// <summary>
        /// The hum fades in over 0.3 s and out over 0.12 s. When it is fully out, the loops are
        /// destroyed and Ignite must build them again.
        /// </summary>
        void Sound(float dt)
        {
            if (_hum == null || _humTone == null || dt <= 0f) return;
            _humIn = Mathf.MoveTowards(_humIn, _want ? 1f : 0f, dt / (_want ? 0.3f : 0.12f));
            if (!_want && _humIn <= 0f)
            {
                StopLoops();
                return;
            }

            // How fast the blade turns, smoothed over the last three frames.
            float angle = _weapon.weaponSprite.transform.eulerAngles.z;
            // DeltaAngle handles the wrap, so 350° to 10° counts as 20°. At dt 0.02 that is 1000
            // deg/s.
            float turn = _angleKnown ? Mathf.Abs(Mathf.DeltaAngle(_lastAngle, angle)) / dt : 0f;
            _lastAngle = angle;
            _angleKnown = true;
            _speeds[_speedAt] = turn;
            _speedAt = (_speedAt + 1) % _speeds.Length;
            float speed = (_speeds[0] + _speeds[1] + _speeds[2]) / 3f;
            // The change in smoothed speed drives the pitch bend below.
            float accel = (speed - _speedWas) / dt;
            _speedWas = speed;
            float swing = Mathf.Clamp01(speed / swingSensitivity);
            float shaped = 0f, levelA = 0f, levelB = 0f;

            if (!_swinging && speed >= Threshold)
            {
                _swinging = true;
                // Each swing starts A's window at a random 10–60° and B's 180° past it, with a
                // random side order and bend depth.
                float start = Random.Range(10f, 60f);
                _aMid = start;
                _aWidth = Transition1;
                _bMid = start + Separation;
                _bWidth = Transition2;
                _swapped = Random.value < 0.5f;
                _depth = Random.Range(0.06f, 0.11f);
                Restart(_swingA);
                Restart(_swingB);
            }
            if (_swinging)
            {
                if (speed < 18f) _swinging = false;
                else
                {
                    // A's window slides down by the degrees turned. Once it is wholly below zero,
                    // the windows trade places: A moves 180° on with B's width. _swapped flips so
                    // the levels stay on the same sources.
                    _aMid -= speed * dt;
                    if (_aMid + _aWidth * 0.5f < 0f)
                    {
                        float mid = _aMid + Separation;
                        float width = _bWidth;
                        _bMid = _aMid;
                        _bWidth = _aWidth;
                        _aMid = mid;
                        _aWidth = width;
                        _swapped = !_swapped;
                    }
                    float edge = _aMid - _aWidth * 0.5f;
                    // cross is 0 until A's lower edge passes zero, then rises to 1 over one width.
                    // With width 45 and mid 10, the edge is -12.5 and cross is 0.28.
                    float cross = edge < 0f ? Mathf.Clamp01(-edge / _aWidth) : 0f;
                    // At swing 0.5, shaped is about 0.30. levelA plus levelB always sums to shaped
                    // × 3.
                    shaped = Mathf.Pow(swing, Sharpness);
                    levelA = shaped * MaxSwing * cross;
                    levelB = shaped * MaxSwing * (1f - cross);
                    if (_swapped)
                    {
                        float swap = levelB;
                        levelB = levelA;
                        levelA = swap;
                    }
                }
            }

            float time = Time.time;
            // The weights sum to 1, so drift stays within ±1. It is used as decibels, giving about
            // ±1 dB of hum level, and as ±900 Hz of cutoff.
            float drift = 0.5f * Mathf.Sin(time * 0.82f + 1f) + 0.3f * Mathf.Sin(time * 1.95f) + 0.2f * Mathf.Sin(time * 4.46f + 2f);
            // Smoothstep of the fade, so the hum eases in and out.
            float fade = _humIn * _humIn * (3f - 2f * _humIn);
            // Turning faster bends the pitch up and slowing bends it down, by at most _depth
            // (0.06–0.11). _depth is 0 before the first swing.
            float pitch = 1f + _depth * Tanh(accel / 4000f);
            // Frame-rate-independent smoothing toward the target pitch at a rate of 30 a second.
            _pitch = Mathf.Lerp(_pitch, pitch, 1f - Mathf.Exp(-dt * 30f));
            bool swings = _swingA != null || _swingB != null;
            // With swing loops the hum ducks by up to 75%. Without them the hum itself grows, up
            // to 1.6×, and bends pitch.
            float duck = swings ? 1f - shaped * Ducking : 1f + 0.6f * swing;
            Loud(_hum, 0.52f * volume * duck * fade * Mathf.Pow(10f, drift / 20f));
            _humTone.cutoff = 2600f + 900f * drift + 4000f * swing;
            if (!swings)
                _hum.pitch = _swinging ? _pitch : Mathf.MoveTowards(_hum.pitch, 1f, dt);

            // The swing loops open from 350 Hz at rest to 7050 Hz at full swing.
            float cutoff = 350f + 6700f * Mathf.Pow(swing, 1.4f);
            float loud = Level * volume * fade * (1f + 0.8f * swing);
            Loud(_swingA, Mathf.Min(1f, levelA * loud));
            Loud(_swingB, Mathf.Min(1f, levelB * loud));
            // Pitch and cutoff are written only when both loops exist, since _toneA and _toneB are
            // null otherwise.
            if (_swingA == null || _swingB == null) return;
            _swingA.pitch = _swingB.pitch = _pitch;
            _toneA.cutoff = _toneB.cutoff = cutoff;
        }

        static float Tanh(float x)
        {
            // The clamp keeps Exp in float range; tanh(10) is already 1 to float precision.
            float e = Mathf.Exp(2f * Mathf.Clamp(x, -10f, 10f));
            return (e - 1f) / (e + 1f);
        }

        /// <summary>
        /// A random start point, up to 0.05 s before the end, keeps repeats of a loop from lining
        /// up.
        /// </summary>
        static void Restart(AudioSource source)
        {
            if (source != null && source.clip != null)
                source.time = Random.Range(0f, source.clip.length - 0.05f);
        }

        /// <summary>
        /// Spawns the loop silent and attached to this transform, with a SaberTone whose cutoff
        /// Sound sets. If the spawn fails, both the source and the tone are null.
        /// </summary>
        AudioSource Loop(AudioClip clip, out SaberTone tone)
        {
            tone = null;
            var source = AudioManager.SpawnSound(clip, transform.position, true, soundRange, 0f, false, 0.9f, 1.1f, 1f, true, false, transform, 1f, AudioBus.Combat, false, false);
            if (source == null) return null;
            tone = source.gameObject.AddComponent<SaberTone>();
            Restart(source);
            return source;
        }

        /// <summary>
        /// Sources carrying a SoundPlace get their loudness through it instead of a direct volume
        /// write.
        /// </summary>
        static void Loud(AudioSource source, float volume)
        {
            if (source == null) return;
            if (source.TryGetComponent<SoundPlace>(out _))
            {
                SoundPlace.Loudness(source, volume);
                return;
            }
            source.volume = volume;
        }

        /// <summary>
        /// Destroying each source's GameObject also removes its SaberTone, and nulling the fields
        /// lets Ignite rebuild them.
        /// </summary>
        void StopLoops()
        {
            foreach (var source in new[] { _hum, _swingA, _swingB })
                if (source != null) Destroy(source.gameObject);
            _hum = _swingA = _swingB = null;
        }

        /// <summary>
        /// On and off sounds carry 1.4× the normal range.
        /// </summary>
        void Shot(AudioClip clip, float loud)
        {
            AudioManager.SpawnSound(clip, transform.position, true, soundRange * 1.4f, loud * volume, false, 0.9f, 1.1f, 1f, false, true, null, 1f, AudioBus.Combat, false, false);
        }

        /// <summary>
        /// A burn plays only on flesh that was not stopped. Anything else, including stopped flesh,
        /// clashes.
        /// </summary>
        public static bool Struck(Component weapon, Vector2 at, HitMaterial material, bool stopped)
            => Hiss(weapon, at, material == HitMaterial.Flesh && !stopped);

        public static bool Burns(Component weapon, Vector2 at) => Hiss(weapon, at, true);

        /// <summary>
        /// Finds the saber above the weapon and plays a random built-in clash or burn clip, or the
        /// weapon's own. It sets the flash and returns whether a clip was found. An unlit or
        /// missing saber does nothing.
        /// </summary>
        static bool Hiss(Component weapon, Vector2 at, bool body)
        {
            if (weapon == null) return false;
            var saber = weapon.GetComponentInParent<Lightsaber>();
            if (saber == null || !saber.IsLit) return false;
            Clips();
            var pool = body ? _burns : _clashes;
            var clip = saber.Mine(body ? "burn" : "clash", pool[Random.Range(0, pool.Length)]);
            AudioManager.SpawnSound(clip, at, true, saber.soundRange * 1.6f, saber.volume, false, 0.9f, 1.1f, Random.Range(0.94f, 1.04f), false, true, null, 1f, AudioBus.Combat, false, false);
            saber._flash = 1f;
            return clip != null;
        }

        // --- Shots and blocking -----------------------------------------------------
        public static bool MeetsRound(Character who, Vector2 from)
        {
            if (who == null || !who.IsAlive || who.IsDown || !Holds(who)) return false;
            if (who.FullBlock || who.IsParrying) return true;
            Vector2 towards = from - (Vector2)who.transform.position;
            // A shot from the holder's own position counts as met.
            if (towards.sqrMagnitude < 0.0001f) return true;
            float angle = Vector2.Angle(who.GuardDirection, towards);
            float chance = angle <= FrontArc ? 1f : angle <= SideArc ? SideChance : BackChance;
            return Random.value < chance;
        }

        /// <summary>
        /// Parry or full block sends the shot straight at the aim point. Guarding sends it within
        /// ±6° of that. Otherwise it goes back along cameFrom within ±40°, or to the right if
        /// cameFrom is zero.
        /// </summary>
        public static Vector2 BatAway(Character holder, Vector2 from, Vector2 cameFrom, out bool aimed)
        {
            Vector2 back = cameFrom.sqrMagnitude > 0.0001f ? cameFrom.normalized : Vector2.right;
            Vector2 aim = holder.AimPoint - from;
            aim = aim.sqrMagnitude > 0.0001f ? aim.normalized : back;
            aimed = holder.IsParrying || holder.FullBlock || holder.IsGuarding;
            if (holder.IsParrying || holder.FullBlock) return aim;
            if (holder.IsGuarding) return Quaternion.Euler(0f, 0f, Random.Range(-6f, 6f)) * aim;
            return Quaternion.Euler(0f, 0f, Random.Range(-40f, 40f)) * back;
        }

        /// <summary>
        /// Without a deflect clip, this falls back to a metal clash through Struck, which also sets
        /// the flash.
        /// </summary>
        public static void Deflected(Lightsaber saber, Vector2 at)
        {
            var clip = saber != null && saber.Own != null ? WeaponSounds.Pick(saber.Own.deflect) : null;
            if (clip == null)
            {
                Struck(saber, at, HitMaterial.Metal, true);
                return;
            }
            AudioManager.SpawnSound(clip, at, true, saber.soundRange * 1.6f, saber.volume, false, 0.9f, 1.1f, Random.Range(0.95f, 1.05f), false, true, null, 1f, AudioBus.Combat, false, false);
            saber._flash = 1f;
        }

        /// <summary>
        /// Returns the weapon's pull or push clip, or null when the saber or its WeaponSounds is
        /// missing.
        /// </summary>
        public static AudioClip ForceClip(Component weapon, bool pull)
        {
            var saber = weapon != null ? weapon.GetComponentInParent<Lightsaber>() : null;
            if (saber == null || saber.Own == null) return null;
            return WeaponSounds.Pick(pull ? saber.Own.pull : saber.Own.push);
        }

        public static bool Cuts(Character attacker) => Holds(attacker);

        public static bool Holds(Character who) => who != null && Lit(ProceduralWeapon.Wielded(who));

        /// <summary>
        /// Only sabers registered in Sabers count, and only while lit.
        /// </summary>
        public static bool Lit(ProceduralWeapon weapon)
            => weapon != null && Sabers.TryGetValue(weapon, out var saber) && saber.IsLit;

        public static bool Is(ProceduralWeapon weapon) => weapon != null && Sabers.ContainsKey(weapon);

        /// <summary>
        /// A lit saber held by a standing, living character wards off unlit weapons. It does not
        /// ward off another lit saber or a melee weapon marked unblockable.
        /// </summary>
        public static bool Wards(Character who, ProceduralWeapon weapon)
        {
            if (weapon == null || Lit(weapon)) return false;
            if (weapon is MeleeWeapon melee && melee.unblockable) return false;
            return who != null && who.IsAlive && !who.IsDown && Holds(who);
        }

        public static Lightsaber Held(Character who)
        {
            var weapon = who != null ? ProceduralWeapon.Wielded(who) : null;
            if (weapon == null || !Sabers.TryGetValue(weapon, out var saber) || !saber.IsLit) return null;
            return saber;
        }

        /// <summary>
        /// Loads the built-in clips once for all instances, using _humClip as the loaded marker.
        /// </summary>
        static void Clips()
        {
            if (_humClip != null) return;
            _onClip   = ModResources.Load<AudioClip>("Saber/On");
            _offClip  = ModResources.Load<AudioClip>("Saber/Off");
            _humClip  = ModResources.Load<AudioClip>("Saber/Hum");
            _lowClip  = ModResources.Load<AudioClip>("Saber/SwingLow");
            _highClip = ModResources.Load<AudioClip>("Saber/SwingHigh");
            _clashes = new AudioClip[4];
            _burns   = new AudioClip[3];
            for (int i = 0; i < _clashes.Length; i++)
                _clashes[i] = ModResources.Load<AudioClip>("Saber/Clash" + (i + 1));
            for (int i = 0; i < _burns.Length; i++)
                _burns[i] = ModResources.Load<AudioClip>("Saber/Burn" + (i + 1));
        }

        // --- Building the blade -------------------------------------------------------
        void Build()
        {
            var sprite = _weapon.weaponSprite;
            if (sprite == null || _hilt == null || (_builtFor == crystal && _full != null)) return;
            _builtFor = crystal;
            var colour = Colour;
            _full = new Sprite[Frames];
            _core = new Sprite[Frames];
            for (int i = 0; i < Frames; i++)
            {
                _full[i] = Draw((int)Rows(i), colour, false);
                _core[i] = Draw((int)Rows(i), colour, true);
            }
            if (_coreRenderer == null)
            {
                // The core draws at order 41, just above the halo at 40, on the Effects layer.
                _coreRenderer = Child(sprite.transform, "Blade Light", 41);
                _halo = Child(sprite.transform, "Blade Halo", 40);
                _halo.sprite = HaloSprite();
            }
            if (_light == null)
            {
                var go = new GameObject("Saber Light");
                go.transform.SetParent(transform, false);
                _light = go.AddComponent<Light2D>();
                _light.lightType = Light2D.LightType.Point;
                _light.pointLightInnerRadius = 0.4f;
                _light.pointLightOuterRadius = lightRadius;
                _light.falloffIntensity = 0.55f;
                _light.enabled = false;
                _height = go.AddComponent<WorldLight.LightHeight>();
                _height.size = 0.2f;
            }
            // The smear colour is the crystal colour moved 20% toward white.
            _smear.colour = Color.Lerp(colour, Color.white, 0.2f);
        }

        /// <summary>
        /// Builds a texture the size of the hilt rect. The full version copies the hilt's bottom
        /// HiltRows rows out of its atlas using the rect offset and texture stride; the core
        /// version leaves them clear. The blade fills columns 5–10 above the hilt, with only the
        /// two centre columns on the tip row. The hilt texture must be readable and at least 11 px
        /// wide and HiltRows + 39 rows tall.
        /// </summary>
        Sprite Draw(int rows, Color colour, bool core)
        {
            var rect = _hilt.rect;
            int width = (int)rect.width;
            int height = (int)rect.height;
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                name = core ? "Saber Light" : "Saber",
            };
            var pixels = new Color32[width * height];
            if (!core)
            {
                var hilt = _hilt.texture.GetPixels32();
                int stride = _hilt.texture.width;
                for (int y = 0; y < Mathf.Min(HiltRows, height); y++)
                    for (int x = 0; x < width; x++)
                        pixels[y * width + x] = hilt[((int)rect.y + y) * stride + (int)rect.x + x];
            }
            var hot = Color.Lerp(Color.white, colour, 0.2f);
            for (int i = 0; i < rows; i++)
            {
                int y = HiltRows + i;
                bool tip = i == rows - 1;
                for (int x = 5; x <= 10; x++)
                {
                    bool centre = x == 7 || x == 8;
                    bool edge = x == 6 || x == 9;
                    if (tip && !centre) continue;
                    Color c = core
                        ? (centre ? Color.Lerp(Color.white, colour, 0.25f) : edge ? WithAlpha(colour, 0.9f) : WithAlpha(colour, 0.35f))
                        : (centre ? hot : edge ? colour : WithAlpha(colour, 0.45f));
                    pixels[y * width + x] = c;
                }
            }
            texture.SetPixels32(pixels);
            // Applying with makeNoLongerReadable set drops the CPU copy of the pixels once they
            // are uploaded.
            texture.Apply(false, true);
            // The pivot is the hilt's pivot in 0..1 terms, so each frame lines up with the hilt it
            // replaces.
            var pivot = new Vector2(_hilt.pivot.x / width, _hilt.pivot.y / height);
            return Sprite.Create(texture, new Rect(0f, 0f, width, height), pivot, _hilt.pixelsPerUnit, 0, SpriteMeshType.FullRect);
        }

        static Color WithAlpha(Color c, float a)
        {
            c.a = a;
            return c;
        }

        /// <summary>
        /// Each renderer starts disabled, and Glow enables it once the blade is lit.
        /// </summary>
        static SpriteRenderer Child(Transform parent, string name, int order)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var renderer = go.AddComponent<SpriteRenderer>();
            renderer.sharedMaterial = GlowMaterial();
            renderer.sortingLayerName = "Effects";
            renderer.sortingOrder = order;
            renderer.enabled = false;
            return renderer;
        }

        /// <summary>
        /// One material is shared by every saber. If the glow shader is missing, it falls back to
        /// the default sprite shader.
        /// </summary>
        internal static Material GlowMaterial()
        {
            if (_glowMaterial == null)
            {
                var shader = Resources.Load<Shader>("Saber/SaberGlow");
                _glowMaterial = new Material(shader != null ? shader : Shader.Find("Sprites/Default")) { name = "Saber Glow" };
            }
            return _glowMaterial;
        }

        /// <summary>
        /// Made once for all sabers. Alpha is a Gaussian across the width and full along the middle
        /// two-thirds, fading over the outer sixth at each end. At 64 ppu the sprite is 0.5 by 2
        /// units.
        /// </summary>
        static Sprite HaloSprite()
        {
            if (_haloSprite != null) return _haloSprite;
            var texture = new Texture2D(32, 128, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                name = "Saber Halo",
            };
            var pixels = new Color32[32 * 128];
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    float u = (x + 0.5f) / 32f * 2f - 1f;
                    float v = (y + 0.5f) / 128f * 2f - 1f;
                    float across = Mathf.Exp(-u * u / 0.12f);
                    float along = Mathf.Clamp01((1f - Mathf.Abs(v)) * 6f);
                    byte alpha = (byte)(255f * across * along * along);
                    pixels[y * 32 + x] = new Color32(255, 255, 255, alpha);
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply(false, true);
            _haloSprite = Sprite.Create(texture, new Rect(0f, 0f, 32f, 128f), new Vector2(0.5f, 0.5f), 64f, 0, SpriteMeshType.FullRect);
            return _haloSprite;
        }
    }
}
