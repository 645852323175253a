using Audio;
using Camera;
using Core;
using Environment;
using Modding;
using Net;
using Net.Combat;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// The Force, turned on a saber-wielder: a push that clears the way in front of his hand,
    /// and a pull that puts somebody the holder is reaching for back where the saber can say
    /// hello.
    /// </summary>
    public class SaberForce : MonoBehaviour
    {
        // How long the wave takes to cross.
        private const float PushTime = 0.32f;
        private const float PullTime = 0.4f;

        /// <summary>How long it takes the hand to open and close - the gesture, not the force.</summary>
        private const float HandTime = 0.4f;

        // Degrees either side of the aim the pull's wave is drawn across.
        private const float PullWide = 25f;

        private Lightsaber _saber;
        private MeleeWeapon _weapon;

        /// <summary>
        /// Parent of the wave sprites, created lazily at the scene root: one ring sprite per wave
        /// still travelling.
        /// </summary>
        private Transform _waveRoot;

        // The gesture last shown.
        private bool _pull;
        private Vector2 _aim;
        private Vector2 _from;
        private Vector2 _to;

        /// <summary>The holder's hands, found lazily, that the gesture moves.</summary>
        private ProceduralHands _hands;

        private static AudioClip _pushClip;
        private static AudioClip _pullClip;

        /// <summary>
        /// Starts at negative infinity so the first use is never held back.
        /// </summary>
        private float _readyAt = float.NegativeInfinity;

        [Header("Push")]
        [Tooltip("How far it reaches, units.")]
        public float pushRange = 5.5f;

        [Tooltip("Degrees either side of the aim it reaches.")]
        public float pushAngle = 40f;

        [Tooltip("How far it throws somebody right in front of the hand, units - half that at its far end.")]
        public float pushThrow = 3f;

        [Tooltip("Seconds the nearest lie before getting up - half that at its far end.")]
        public float pushLying = 1.4f;

        [Header("Pull")]
        [Tooltip("How far it reaches, units.")]
        public float pullRange = 9f;

        [Tooltip("Degrees either side of the aim it looks for somebody, when nobody is aimed at.")]
        public float pullAngle = 15f;

        [Tooltip("How far short of the holder it leaves them, units between the two bodies.")]
        public float pullTo = 0.8f;

        [Tooltip("Seconds they are stunned and can raise no guard.")]
        public float pullStun = 0.8f;

        [Header("Each")]
        [Tooltip("Breath it takes.")]
        public float cost = 25f;

        [Tooltip("Seconds before the next.")]
        public float cooldown = 1.2f;

        [Range(0f, 2f)]
        public float volume = 1f;
        public float soundRange = 22f;

        private readonly System.Collections.Generic.List<Wave> _waves = new System.Collections.Generic.List<Wave>();
        private readonly System.Collections.Generic.List<SpriteRenderer> _arcs = new System.Collections.Generic.List<SpriteRenderer>();

        /// <summary>
        /// Shared by every instance. It is cleared before and after each push, so it never holds
        /// characters between calls.
        /// </summary>
        private static readonly System.Collections.Generic.List<Character> Near = new System.Collections.Generic.List<Character>();

        private float _shownAt = float.NegativeInfinity;
        private static readonly Color Tint = new Color(0.8f, 0.9f, 1f);

        private struct Wave
        {
            public SpriteRenderer Arc;
            public float Start;
            public float Length;

            /// <summary>Scale the wave starts at; it ends at <see cref="To"/>.</summary>
            public float From;
            public float To;
            public float Alpha;
            public Vector2 At;
            public Vector2 Way;
        }

        static readonly System.Collections.Generic.Dictionary<int, Sprite> ArcSprites = new System.Collections.Generic.Dictionary<int, Sprite>();

        private void Awake()
        {
            _saber = GetComponent<Lightsaber>();
            _weapon = GetComponent<MeleeWeapon>();
        }

        private void OnDestroy()
        {
            if (_waveRoot != null) Destroy(_waveRoot.gameObject);
        }

        /// <summary>Pushes with <paramref name="weapon"/> if it is a lit saber; false when it is not one.</summary>
        public static bool Push(MeleeWeapon weapon) => Use(weapon, false);

        /// <summary>Pulls with <paramref name="weapon"/> if it is a lit saber; false when it is not one.</summary>
        public static bool Pull(MeleeWeapon weapon) => Use(weapon, true);

        private static bool Use(MeleeWeapon weapon, bool pull)
        {
            // True only means the weapon is a lit saber with a SaberForce. A use refused for
            // readiness, cooldown or a missing pull target still returns true.
            if (weapon == null || !weapon.TryGetComponent(out SaberForce force) ||
                force._saber == null || !force._saber.IsLit) return false;
            force.Use(pull);
            return true;
        }

        private void Use(bool pull)
        {
            Character me = _weapon.player;
            // A refused use spends neither cooldown nor breath.
            if (!Ready(me)) return;

            Character it = null;
            Vector2 aim = _weapon.AimDirection;
            if (pull)
            {
                it = PullTarget(me, aim);
                // A pull with nobody to reach does nothing and costs nothing.
                if (it == null) return;
                // The aim is turned onto the target so the shove, the report and the waves all
                // point at him.
                aim = ((Vector2)(it.transform.position - me.transform.position)).normalized;
            }

            // Cooldown and breath are spent wherever this runs. The shove and the report happen
            // only where Authority.Decides, but the waves show here either way.
            _readyAt = Time.time + cooldown;
            me.Stamina?.Spend(cost);
            if (Authority.Decides)
            {
                if (pull) Pulled(me, it, aim);
                else Pushed(me, aim);
                ForceNet.Used(me, pull, aim, it);
            }
            Show(pull, aim, it);
        }

        /// <summary>
        /// Without a Stamina component, breath never holds him back.
        /// </summary>
        private bool Ready(Character me) =>
            me != null && me.IsAlive && !me.IsDown && !me.IsStaggered && !me.IsRolling &&
            !me.Mounted && Time.time >= _readyAt && _weapon.IsDrawn && !_weapon.InOffHand &&
            !_weapon.IsAttacking && !_weapon.IsWindingUp && (me.Stamina == null || me.Stamina.CanAct);

        /// <summary>
        /// The man a pull reaches for: whom he is aiming at or facing, if within the pull's reach
        /// and in front of him, otherwise the nearest within <see cref="pullAngle"/> of the aim.
        /// </summary>
        private Character PullTarget(Character me, Vector2 aim)
        {
            Character ahead = me.AimTarget != null ? me.AimTarget : me.FaceLock;
            // A man he aims at or is locked on to counts anywhere in the front half, 90 degrees
            // either side, rather than only within pullAngle.
            if (Reachable(me, ahead, aim, pullRange, 90f)) return ahead;

            Character nearest = null;
            float nearestSqr = float.MaxValue;
            foreach (Character c in Character.All)
            {
                if (!Reachable(me, c, aim, pullRange, pullAngle)) continue;
                float sqr = ((Vector2)(c.transform.position - me.transform.position)).sqrMagnitude;
                // On equal distance the first one found is kept.
                if (sqr >= nearestSqr) continue;
                nearestSqr = sqr;
                nearest = c;
            }
            return nearest;
        }

        /// <summary>
        /// Whether <paramref name="c"/> is somebody <paramref name="me"/> could reach at
        /// <paramref name="range"/> within <paramref name="angle"/> of <paramref name="aim"/>.
        /// Shared between the push and the pull so their friendly-fire and standing answers stay
        /// one.
        /// </summary>
        private static bool Reachable(Character me, Character c, Vector2 aim, float range, float angle)
        {
            if (c == null || c == me || !c.IsAlive || c.IsDown || c.Mounted ||
                WeaponDamage.Allied(me, c)) return false;

            Vector2 to = c.transform.position - me.transform.position;
            // Reach is measured to the edge of the body, not its centre.
            if (to.magnitude - c.Radius > range) return false;
            // Within 0.6 units (0.36 squared) the angle swings wildly, so there a target only has
            // to be not behind.
            return to.sqrMagnitude < 0.36f ? Vector2.Dot(to, aim) >= 0f : Vector2.Angle(aim, to) <= angle;
        }

        /// <summary>Shove everybody the wave reaches and knock them down, the nearer the farther and longer.</summary>
        private void Pushed(Character me, Vector2 aim)
        {
            Near.Clear();
            foreach (Character c in Character.All)
                if (Reachable(me, c, aim, pushRange, pushAngle)) Near.Add(c);

            foreach (Character c in Near)
            {
                Vector2 toward = c.transform.position - me.transform.position;
                // Somebody standing right on the holder is thrown along the aim.
                Vector2 way = toward.sqrMagnitude > 0.0001f ? toward.normalized : aim;

                // Far end of the wave: half the throw and half the lie.
                float far = Mathf.Clamp01((toward.magnitude - c.Radius) / pushRange);
                float lying = Mathf.Lerp(pushLying, pushLying * 0.5f, far);
                Knock(c, way * ShoveFor(c, Mathf.Lerp(pushThrow, pushThrow * 0.5f, far)), 0f, 0f);
                // Without a FallOver, a stagger of the same length is used instead.
                if (c.TryGetComponent(out FallOver lie)) lie.Fall(way, lying, -1f, Vector2.Dot(c.FacingVector, way) < 0f);
                else c.Stagger(lying);

                NpcSquad.Hooked(c, me, lying);
            }
            Near.Clear();
        }

        /// <summary>Bring <paramref name="them"/> back to just short of <paramref name="me"/> - the distance between the two bodies is what moves; which way that is, is unchanged - and stun them where they arrive.</summary>
        private void Pulled(Character me, Character them, Vector2 aim)
        {
            Vector2 away = me.transform.position - them.transform.position;
            // This is the gap between the two bodies' edges. The shove closes all of it except
            // pullTo.
            float gap = away.magnitude - me.Radius - them.Radius;
            Vector2 toward = away.sqrMagnitude > 0.0001f ? away.normalized : -aim;

            // For example, centres 6 apart with radii of 0.3 each give a gap of 5.4, so he moves
            // 4.6. Somebody already nearer than pullTo is not moved, but is still stunned and has
            // his guard broken.
            Knock(them, toward * ShoveFor(them, Mathf.Max(0f, gap - pullTo)), pullStun, pullStun);
            NpcSquad.Hooked(them, me, pullStun);
        }

        private static void Knock(Character c, Vector2 push, float guardBreak, float stun)
        {
            c.AddKnockback(push);
            if (stun > 0f) c.Stagger(stun);
            if (guardBreak > 0f) c.BreakGuard(guardBreak);
            DuelFidelity.Knock(c, push, guardBreak, stun, false);
        }

        /// <summary>How hard a shove must be for <paramref name="c"/> to travel <paramref name="distance"/> before his knockback recovery brings it back down, capped.</summary>
        private static float ShoveFor(Character c, float distance)
        {
            // Under linear drag a speed v carries v * (1 - e^(-drag * t)) / drag over the
            // recovery time t; solve that for v and scale by mass.
            float drag = c.rb != null ? Mathf.Max(0.1f, c.rb.linearDamping) : 5f;
            // Drag is held to at least 0.1 so the division stays finite. Without a rigidbody, drag
            // 5 and mass 1 are assumed.
            float scale = (1f - Mathf.Exp(-drag * c.knockbackRecovery)) / drag;
            // For example, drag 5 and a recovery of 0.4 s give a scale of (1 - e^-2) / 5 ≈ 0.173,
            // so 3 units needs about 17.3 per unit of mass. The cap of 40 makes long throws fall
            // short of the distance asked.
            return Mathf.Min(distance / Mathf.Max(0.01f, scale) * (c.rb != null ? c.rb.mass : 1f), 40f);
        }

        /// <summary>Shows a use the host reported, on a machine that did not make it.</summary>
        public static void Heard(Character body, bool pull, Vector2 aim, Character target)
        {
            // Nothing shows if the body wields no saber with a SaberForce.
            if (ProceduralWeapon.Wielded(body) is MeleeWeapon weapon && weapon.TryGetComponent(out SaberForce force))
                force.Show(pull, aim, target);
        }

        private void Show(bool pull, Vector2 aim, Character target)
        {
            Character me = _weapon.player;
            // A headless run draws and plays nothing, though Use has already spent cooldown and
            // breath.
            if (Headless.Active || me == null) return;

            _pull = pull;
            // A zero aim falls back to the way he faces.
            _aim = aim.sqrMagnitude > 0.0001f ? aim.normalized : me.FacingVector;
            _shownAt = Time.time;
            _from = Hand(me, 1f);

            // Toward whom his saber answers if somebody was aimed at; otherwise it runs ahead along the aim, so the pull wave still reads as a pull rather than vanishing into nothing.
            _to = target != null ? target.Drawn : _from + _aim * pullRange;

            if (_hands == null) _hands = me.GetComponentInChildren<ProceduralHands>(true);

            // Three waves, each a little later and fainter than the last.
            for (int a = 0; a < 3; a++)
            {
                float distance = Vector2.Distance(_from, _to);
                var wave = new Wave
                {
                    Start = Time.time + a * 0.06f,
                    Length = pull ? PullTime : PushTime,
                    Alpha = PushTime - a * 0.07f,
                    At = _from,
                    Way = _aim,
                    From = pull ? distance : 0.25f,
                    To = pull ? 0.25f : pushRange,
                };
                Launch(wave, pull ? PullWide : pushAngle);
            }

            Clips();
            // The saber's own clip wins. The loaded defaults are used only when it gives none.
            AudioClip clip = Lightsaber.ForceClip(this, pull) ?? (pull ? _pullClip : _pushClip);
            if (clip != null) AudioManager.SpawnSound(clip, _from, true, soundRange, volume, false, 0.9f, 1.1f, 1f, false, true, null, 1f, AudioBus.Combat, false, false);

            // Only the holder's own camera shakes.
            if (PlayerMovement.Mine(me)) CameraShaker.Shake(CameraShaker.Kind.LandedHit, pull ? 0.6f : 0.9f);
        }

        /// <summary>The hand the wave starts from: a touch out from the body along the aim, by however much was asked of it.</summary>
        private Vector2 Hand(Character me, float out01) =>
            me.Drawn + Vector2.up * 0.15f + _aim * Mathf.Lerp(0.15f, 0.5f, out01);

        /// <summary>
        /// Pixels per unit the ring is drawn at, and its radius in pixels.
        /// </summary>
        private const float ArcH = 53.76f;

        /// <summary>
        /// The same ring each time, for an angle: a soft band with a faint glow inside it,
        /// confined to <paramref name="angle"/> degrees either side of its right-hand direction
        /// and fading toward those edges.
        /// </summary>
        private static Sprite ArcSprite(float angle)
        {
            // Angles are rounded to whole degrees, so angles within half a degree share one
            // sprite. A cached sprite that was destroyed is rebuilt.
            int key = Mathf.RoundToInt(angle);
            if (ArcSprites.TryGetValue(key, out Sprite sprite) && sprite != null) return sprite;

            const int Width = 128, Height = 128;
            const float bandW = 20.0704f;
            // The radius equals the pixels per unit, which makes the ring exactly one unit in
            // radius.
            const float arcR = ArcH;
            const float centerW = 15.36f;
            float quadrant = key;
            var tex = new Texture2D(Width, Height, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, name = "Force Wave" };
            var pixels = new Color32[Width * Height];

            for (int y = 0; y < Height; y++)
            {
                for (int x = 0; x < Width; x++)
                {
                    // The half-pixel offset samples each pixel at its centre.
                    float dx = x + 0.5f - Width / 2f, dy = y + 0.5f - Height / 2f;
                    float radius = Mathf.Sqrt(dx * dx + dy * dy);
                    float aside = Mathf.Abs(Mathf.Atan2(dy, dx) * Mathf.Rad2Deg);
                    // The ring is at full strength out to 60% of the angle and gone beyond it. At
                    // 40 degrees it is solid to 24 and gone at 40.
                    float edge = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(quadrant * 0.6f, quadrant, aside));

                    // The band: a soft ring around arcR.
                    float band = Mathf.Exp(-(radius - arcR) * (radius - arcR) / bandW);

                    // Inside the ring, a faint glow that fades toward the centre.
                    float inside = radius < arcR ? 0.3f * Mathf.Exp(-(arcR - radius) / centerW) : 0f;
                    pixels[y * Width + x] = new Color32(255, 255, 255, (byte)(255f * Mathf.Clamp01(Mathf.Max(band, inside) * edge)));
                }
            }

            tex.SetPixels32(pixels);
            // The second argument drops the CPU copy of the pixels once they are uploaded, so the
            // texture cannot be read back or redrawn.
            tex.Apply(false, true);
            // 128 pixels at 53.76 per unit spans about 2.38 units.
            sprite = Sprite.Create(tex, new Rect(0, 0, Width, Height), new Vector2(0.5f, 0.5f), ArcH, 0u, SpriteMeshType.FullRect);
            ArcSprites[key] = sprite;
            return sprite;
        }

        private static void Clips()
        {
            if (_pushClip != null) return;
            _pushClip = ModResources.Load<AudioClip>("Saber/Push");
            _pullClip = ModResources.Load<AudioClip>("Saber/Pull");
        }

        private void Update()
        {
            float since = Time.time - _shownAt;
            Character me = _weapon != null ? _weapon.player : null;
            if (me != null && since < HandTime)
            {
                float t = since / HandTime;
                // A pull reaches full stretch by 30% of the gesture, then draws back to 0.4 by its
                // end. A push opens fully by 20% and holds there.
                float out01 = _pull
                    ? (t < 0.3f ? t / 0.3f : 1f - (t - 0.3f) / 0.7f * 0.6f)
                    : Mathf.Clamp01(t / 0.2f);
                if (_hands != null) _hands.Touch(Hand(me, out01));
                // Gusts are stirred only within HandTime. A pull's 0.4 s matches it, and a push
                // stops itself after 0.32 s.
                Gust(since);
            }
            // Waves advance every frame, whether or not a gesture is showing.
            Waves();
        }

        /// <summary>
        /// Stirs the world along the wave while it travels: a pull drags a wake from the target
        /// back toward the hand; a push sends three wakes outward, one along the aim and one to
        /// either side.
        /// </summary>
        private void Gust(float since)
        {
            float len = _pull ? PullTime : PushTime;
            if (since > len) return;
            // A quadratic ease-out: fast at first, slowing toward the end.
            float t = since / len, eased = 1f - (1f - t) * (1f - t);
            if (_pull)
            {
                Vector2 way = _from - _to;
                // The wake moves at least 6 units a second, so a short pull still stirs it.
                Wake.Make(Vector2.Lerp(_to, _from, eased), way.normalized * Mathf.Max(6f, way.magnitude / len), 0.7f);
                return;
            }

            // Push: three crests, the middle one straight out along the aim and one either side within the spread.
            float at = pushRange * eased;
            // The side crests sit at 60% of the cone's half-width at that distance. At full reach
            // that is 5.5 × tan 40° × 0.6 ≈ 2.77 units off the aim.
            Vector2 side = new Vector2(-_aim.y, _aim.x) * (at * Mathf.Tan(pushAngle * Mathf.Deg2Rad) * 0.6f);
            Vector2 reach = _from + _aim * at;
            Vector2 push = _aim * Mathf.Max(6f, pushRange / len);
            Wake.Make(reach, push, 0.9f);
            Wake.Make(reach + side, push, 0.9f);
            Wake.Make(reach - side, push, 0.9f);
        }

        /// <summary>Takes a free pooled arc, or makes one, and starts the wave travelling on it.</summary>
        private void Launch(Wave wave, float angle)
        {
            // The root has no parent, so a wave stays where it was cast while he moves. It is
            // destroyed along with this component.
            if (_waveRoot == null) _waveRoot = new GameObject("Force Waves").transform;

            SpriteRenderer arc = null;
            foreach (SpriteRenderer a in _arcs)
            {
                // A disabled arc is free. Arcs are reused and never destroyed on their own.
                if (!a.enabled)
                {
                    arc = a;
                    break;
                }
            }
            if (arc == null)
            {
                GameObject go = new GameObject("Force Wave");
                go.transform.SetParent(_waveRoot, false);
                arc = go.AddComponent<SpriteRenderer>();
                arc.sharedMaterial = Lightsaber.GlowMaterial();
                arc.sortingLayerName = "Effects";
                arc.sortingOrder = 39;
                _arcs.Add(arc);
            }
            arc.sprite = ArcSprite(angle);
            // The arc stays clear until Waves first places it, so a wave still waiting for its
            // start is not seen at an old spot.
            arc.color = Color.clear;
            arc.enabled = true;
            wave.Arc = arc;
            _waves.Add(wave);
        }

        /// <summary>
        /// Moves every wave along: scaling from its start size to its end size, fading in over
        /// its first tenth and out toward its end, and freeing its arc when done.
        /// </summary>
        private void Waves()
        {
            for (int a = _waves.Count - 1; a >= 0; a--)
            {
                Wave wave = _waves[a];
                float t = (Time.time - wave.Start) / wave.Length;
                // A wave whose arc was destroyed is simply dropped.
                if (t >= 1f || wave.Arc == null)
                {
                    if (wave.Arc != null) wave.Arc.enabled = false;
                    _waves.RemoveAt(a);
                    continue;
                }
                if (t < 0f) continue; // a later wave not yet started
                // The scale never goes below 0.05, so the ring never collapses to nothing.
                float eased = 1f - (1f - t) * (1f - t), grow = Mathf.Max(0.05f, Mathf.Lerp(wave.From, wave.To, eased));
                Transform arc = wave.Arc.transform;
                arc.position = wave.At;
                arc.rotation = Quaternion.Euler(0, 0, Mathf.Atan2(wave.Way.y, wave.Way.x) * Mathf.Rad2Deg);
                arc.localScale = new Vector3(grow, grow, 1f);
                Color color = Tint;
                // The wave fades in over the first 12% and out as (1 - t)^1.5. Halfway through it
                // is at about 35% of its alpha.
                color.a = wave.Alpha * Mathf.Clamp01(t / 0.12f) * Mathf.Pow(1f - t, 1.5f);
                wave.Arc.color = color;
            }
        }
    }
}
