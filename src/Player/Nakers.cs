using System.Collections.Generic;
using UnityEngine;

namespace Player
{
    // The naker: a pair of drums, beaten with two sticks.
    //
    // The two sticks are this component's, built from its own sprite, nothing on the
    // prefab saved. The mouse does not choose a drum, only how soft or hard: attack
    // beats one drum, guard the other.
    //
    // Both buttons held at once roll, side over side.
    [RequireComponent(typeof(MeleeWeapon))]
    public class Nakers : MonoBehaviour, IHeldUse, IInstrument
    {
        [Tooltip("The beater drawn in each hand.")] public Sprite stick;

        [Tooltip("The mouse between these, units from the player, any way round: the softest stroke nearest, the hardest farthest.")]
        public float nearest = 0.6f;
        public float farthest = 3.6f;
        [Tooltip("Both sticks held this long, seconds, start a roll.")]
        [Min(0f)] public float rollAfter = 0.25f;
        [Tooltip("Strokes a second in a roll, both sticks together.")]
        [Min(1f)] public float rollRate = 14f;
        [Tooltip("How far it is heard, units.")]
        [Min(1f)] public float carries = 30f;
        /// <summary>
        /// Codes run from 16 to 23. CodeOf(1, Rim) is 16 + 4 + 3 = 23, the last code Takes accepts.
        /// </summary>
        public const int NoteCode = 16;
        public const int Strengths = 3;

        // The code is the drum and how it fell this time:
        //
        //     16 + drum * 4 + how   drums are 0 and 1, how is 0..3, the fourth a rim
        public const int Rim = Strengths;
        [Range(0f, 2f)] public float volume = 1f;

        // The way it is held to play.
        public const int PlayGrip = 0;
        [Header("Held to play")]
        [Tooltip("Degrees under the facing side, on the screen, the hands hold them at.")]
        public float handDrop = 25f;
        [Tooltip("How far out from the shoulder they hang.")]
        [Min(0f)] public float radius = 0.12f;
        [Tooltip("How far a hand comes down onto the head, units.")]
        [Min(0f)] public float stroke = 0.06f;

        MeleeWeapon _weapon;
        WeaponPickup _pickup;
        float _bothSince = -1f, _rolledAt, _sentAt = -1f;
        int _rollNext;
        LuteMarks _marks;
        float _jolt;

        Transform[] _grips;
        readonly float[] _hit = new float[2];
        readonly int[] _take = new int[2];
        Vector3[] _rests;
        Transform[] _sticks;
        SpriteRenderer _body;
        SpriteRenderer[] _stickArt;

        static readonly Dictionary<string, AudioClip> Clips = new Dictionary<string, AudioClip>();

        /// <summary>
        /// Cleared as play starts, so a session without a domain reload does not reuse the last
        /// session's clips.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => Clips.Clear();

        void Awake()
        {
            _weapon = GetComponent<MeleeWeapon>();
            // Wielded through its pickup, clips parented like every other: either answers here.
            _pickup = GetComponentInParent<WeaponPickup>(true) ?? GetComponentInChildren<WeaponPickup>(true);
            _grips = new[] { _weapon.mainGrip, _weapon.offGrip };
            _rests = new Vector3[2];
            _sticks = new Transform[2];
            _stickArt = new SpriteRenderer[2];
            var body = _body = GetComponentInChildren<SpriteRenderer>(true);
            for (int i = 0; i < 2; i++)
            {
                if (_grips[i] == null) continue;
                _rests[i] = _grips[i].localPosition;
                // Without a sprite or a body renderer no sticks are built, but the rest positions
                // are still taken so Move and OnDisable can return the hands.
                if (stick == null || body == null) continue;
                var go = new GameObject("Stick");
                go.transform.SetParent(_grips[i], false);
                var art = go.AddComponent<SpriteRenderer>();
                art.sprite = stick;
                art.sharedMaterial = body.sharedMaterial;
                _sticks[i] = go.transform; _stickArt[i] = art;
            }
        }

        public bool Using =>
            _weapon != null && (_pickup == null || _pickup.IsEquipped) && _weapon.player is PlayerMovement
            && _weapon.Grip == PlayGrip && !_weapon.IsSheathed && !_weapon.Mounted && !_weapon.player.IsDown;

        float AimAngle => Mathf.Atan2(_weapon.AimDirection.y, _weapon.AimDirection.x) * Mathf.Rad2Deg;

        /// <summary>
        /// Facing right hangs at -handDrop. Facing left mirrors it to 180 + handDrop, which is 205
        /// for the default 25.
        /// </summary>
        float HangsAt => _weapon.AimDirection.x >= 0f ? -handDrop : 180 + handDrop;

        /// <summary>
        /// DeltaAngle gives the shortest signed turn, so the angle stays within -180..180 before
        /// Side flips it.
        /// </summary>
        public float HandAngle => _weapon.Side * Mathf.DeltaAngle(AimAngle, HangsAt);

        // The head stands across the hand, and what jolts does not wait.
        public float BladeAngle =>
            _weapon.Side * Mathf.DeltaAngle(_weapon.WeaponAngle, 90f) + Mathf.Sin(Time.time * 41f) * _jolt * 3f;

        /// <summary>
        /// A full jolt pulls the hands in by 0.01 units.
        /// </summary>
        public float Radius => radius - _jolt * 0.01f;

        // The user's drum: drum 0 high, 1 deep, strengths soft to hard, Rim the rim.
        public static int CodeOf(int drum, int strength) => NoteCode + 4 * drum + strength;
        public bool Takes(int code) => code >= NoteCode && code < NoteCode + 2 * 4;
        public void Sound(int code)
        {
            if (!Takes(code)) return;
            // For code 22, i is 6, which gives drum 1 and strength 2.
            int i = code - NoteCode;
            Strike(i / 4, i % 4);
        }

        void Update()
        {
            float dt = Time.deltaTime;
            Move(dt);
            if (Using) _weapon.KeepDrawn();
            var me = Using && _weapon.IsDrawn ? _weapon.player as PlayerMovement : null;
            // Other players' copies, or a driven one, only animate. Clearing _bothSince means a
            // roll never carries over when control comes back.
            if (me is null || me != PlayerMovement.Local || me.Driver != null) { _bothSince = -1f; _marks?.Show(false); return; }

            if (me.SpecialKeyPressed && _weapon.GripCount > 1)
            {
                _bothSince = -1f; _marks?.Show(false);
                // Nothing is played on the frame the grip changes.
                _weapon.SwitchGrip(PlayGrip + 1);
                return;
            }

            var way = Vector2.up;
            int how = Strength(me, out way);
            // The alternate action is the rim - the one stroke that ignores where the mouse lies.
            int mind = me.AltHeld ? Rim : how;

            if (me.AttackPressed) Play(CodeOf(0, mind));
            if (me.GuardKeyPressed) Play(CodeOf(1, mind));

            // Both buttons held a while: a roll, side over side, as the mouse lies.
            if (me.AttackHeld && me.GuardKeyHeld)
            {
                // The first frame with both held only starts the clock, since the presses
                // themselves already played. The roll opens on drum 0.
                if (_bothSince < 0f) { _bothSince = Time.time; _rolledAt = Time.time; _rollNext = 0; }
                else if (Time.time - _bothSince >= rollAfter && Time.time - _rolledAt >= 1f / rollRate)
                {
                    _rolledAt = Time.time;
                    Play(CodeOf(_rollNext, mind));
                    _rollNext = 1 - _rollNext;
                }
            }
            else _bothSince = -1f;

            _marks ??= new LuteMarks(Strengths);
            _marks.Show(true);
            // Each mark sits mid-band. With 0.6 and 3.6 the bands are a unit wide, so the marks
            // fall at 1.1, 2.1 and 3.1. The last argument is 0 only while both drums are still
            // fading from a hit.
            _marks.Place(me.transform.position, way, n => Mathf.Lerp(nearest, farthest, (n + 0.5f) / Strengths), how, Mathf.Min(_hit[0], _hit[1]) > 0f ? 0f : 1f);
        }

        // Where the mouse lies, from the player, decides the stroke: the cursor's distance,
        // or how far the right stick is pushed. The answer is the level, 0 the softest,
        // 2 the hardest.
        int Strength(PlayerMovement me, out Vector2 way)
        {
            float d;
            if (me.StickAim)
            {
                var stick = Core.Pad.Look;
                // Under 0.1 of a push the stick gives no direction and the aim is used instead,
                // but its length still sets the strength.
                way = stick.sqrMagnitude > 0.01f ? stick.normalized : _weapon.AimDirection;
                d = Mathf.Lerp(nearest, farthest, Mathf.Clamp01(stick.magnitude));
            }
            else
            {
                var off = me.Cursor - (Vector2)me.transform.position;
                way = off.sqrMagnitude > 1e-4f ? off.normalized : _weapon.AimDirection;
                d = off.magnitude;
            }
            // With the defaults, d 2.4 gives (2.4 - 0.6) / 3 = 0.6, times 3 is 1.8, so level 1. At
            // or past farthest the product is 3, clamped to 2; at or inside nearest it is 0.
            return Mathf.Clamp(Mathf.FloorToInt(Mathf.InverseLerp(nearest, farthest, d) * Strengths), 0, Strengths - 1);
        }

        // One strike, always played here; the note is sent on at most every 42
        // milliseconds, so a roll does not flood the line.
        void Play(int code)
        {
            Sound(code);
            // A stroke inside the window is heard here but never sent later. Rolls faster than
            // about 24 a second lose some strokes on the line.
            if (Time.time - _sentAt < 0.042f) return;
            Net.Bodies.LuteNet.Send(code);
            _sentAt = Time.time;
        }

        public void Strike(int drum, int how)
        {
            // how is not checked here; Sound only ever passes 0..3.
            if (_weapon == null || _weapon.player == null || drum < 0 || drum > 1) return;
            _weapon.KeepDrawn();
            _hit[drum] = 1f;
            // The jolt added is 0.2 for the rim, then 0.25, 0.45 and 0.65 from soft to hard,
            // capped at 1.
            _jolt = Mathf.Min(1f, _jolt + (how == Rim ? 0.2f : 0.25f + how * 0.2f));
            var at = (Vector2)_weapon.player.transform.position;
            // The noise is made before the volume check, so characters hear it even with
            // instruments muted. With the default 30 it reaches 9 units for the rim, then 12, 16.5
            // and 21 from soft to hard.
            Noise.Make(at, carries * (how == Rim ? 0.3f : 0.4f + how * 0.15f), NoiseKind.Music, _weapon.player);
            float v = volume * Audio.AudioMix.Get(Audio.MixVolume.Instruments);
            if (v <= 1e-4f) return;
            // Stepping 1 or 2 round three takes means the same take never plays twice running on
            // one drum.
            _take[drum] = (_take[drum] + 1 + UnityEngine.Random.Range(0, 2)) % 3;
            // Names come out like "NakerHigh21" (strength 2, take 1) or "NakerRim10" (drum 1, take
            // 0).
            var clip = ClipOf(how == Rim ? "NakerRim" + drum + _take[drum] : (drum == 0 ? "NakerHigh" : "NakerLow") + how + _take[drum]);
            if (clip != null) Audio.AudioManager.SpawnSound(clip, at, true, carries, v, false, 0.9f, 1.1f, 1f, false, true, _weapon.player.transform, 1f, Audio.AudioBus.World, false, false);
        }

        static AudioClip ClipOf(string name)
        {
            // A missing clip is stored as null, so Resources is searched only once for each name.
            if (!Clips.TryGetValue(name, out var clip)) Clips[name] = clip = Resources.Load<AudioClip>("World/Nakers/" + name);
            return clip;
        }

        void Move(float dt)
        {
            // The jolt decays to about a tenth in a quarter second.
            _jolt *= Mathf.Exp(-dt * 9f);
            bool held = Using;
            for (int i = 0; i < 2; i++)
            {
                // A hit falls from 1 to 0 in about 0.11 s.
                _hit[i] = Mathf.Max(0f, _hit[i] - dt * 9f);
                if (_grips[i] == null) continue;
                float h = _hit[i];
                // The hand goes down fast and comes up slow. f climbs from 0 to 1 while h drops
                // from 1 to 0.75, then falls back to 0; h 0.875 gives 0.5.
                float f = h > 0.75f ? (1f - h) / 0.25f : h / 0.75f;
                float idle = held ? 0.02f * Mathf.Sin(Time.time * 3f + i * 1.7f) : 0f;
                // Off the play grip the hands sit exactly at rest, with no bob.
                _grips[i].localPosition = held ? _rests[i] + new Vector3(0f, -stroke * f + idle, 0f) : _rests[i];
                if (_sticks[i] == null) continue;
                _sticks[i].gameObject.SetActive(held);
                // Out along each grip's own side, with the forearm's own cant.
                float side = i == 0 ? -1f : 1f, cant = 12f - 8f * f;
                float angle = 180f + side * cant;
                _sticks[i].localRotation = Quaternion.Euler(0f, 0f, angle);
                // The offset lies along the stick's own rotated axis, so at 180 degrees the stick
                // sits 0.12 below the grip.
                _sticks[i].localPosition = _sticks[i].localRotation * new Vector3(0f, 0.12f, 0f);
                if (_body != null && _stickArt[i] != null)
                {
                    // Copied every frame so the sticks stay one order above the body and follow
                    // its tint.
                    _stickArt[i].sortingLayerID = _body.sortingLayerID;
                    _stickArt[i].sortingOrder = _body.sortingOrder + 1;
                    _stickArt[i].color = _body.color;
                }
            }
        }

        void OnDisable()
        {
            _marks?.Show(false);
            _bothSince = -1f;
            _jolt = 0f;
            for (int i = 0; i < 2; i++)
            {
                _hit[i] = 0f;
                // A disabled instrument leaves no hand mid-stroke and no stick showing.
                if (_grips != null && _grips[i] != null) _grips[i].localPosition = _rests[i];
                if (_sticks != null && _sticks[i] != null) _sticks[i].gameObject.SetActive(false);
            }
        }
        void OnDestroy() => _marks?.Destroy();
    }
}
