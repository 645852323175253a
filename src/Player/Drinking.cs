using UnityEngine;
using Core;
using static Core.Enums;
using Audio;

namespace Player
{
    /// <summary>
    /// Drinking a potion or an oil the long way: hands at the mouth for a while, slowed
    /// meanwhile, and taken in only in the share that was drunk before it was
    /// finished or interrupted.
    /// </summary>
    [DefaultExecutionOrder(105)]
    public class Drinking : MonoBehaviour
    {
        [Tooltip("Seconds to drink one off, with sound hands.")]
        public float takes = 1.4f;

        [Tooltip("How fast it can move meanwhile, as a share of its speed.")]
        [Range(0f, 1f)] public float walkingPace = 0.5f;

        Character _self;
        ProceduralHands _hands;
        CharacterStats _stats;
        Hurtbox _head;

        ItemData _item;
        float _progress;
        float _nextSip;

        public bool Active => _item != null;

        /// <summary>
        /// How fast it may walk, as a share of its speed, while drinking.
        /// </summary>
        public float Pace => Active ? walkingPace : 1f;

        /// <summary>
        /// Only a consumable in glass with effects, and not a bandaging tool.
        /// </summary>
        public static bool Drunk(ItemData item)
            => item != null && item.ItemType == ItemType.Consumable
               && item.Dropped == ItemData.DropSound.Glass
               && item.Effects is { Length: > 0 } && !Bandaging.ToolOf(item).HasValue;

        void Awake() => _self = GetComponent<Character>();

        void Start()
        {
            _hands = GetComponentInChildren<ProceduralHands>(true);
            _stats = GetComponentInChildren<CharacterStats>(true);

            // The first head hurtbox found gives the mouth its place.
            foreach (var candidate in GetComponentsInChildren<Hurtbox>(true))
                if (candidate.region == Hurtbox.Region.Head) { _head = candidate; break; }

            // Being hit spoils the drink, as it spoils everything else being done
            // with the body.
            if (_self != null && _self.Health != null)
                _self.Health.onDamaged.AddListener(Stop);
        }

        void OnDisable() => Stop();

        /// <summary>Brings out a potion or an oil, and drinks it.</summary>
        public bool Begin(ItemData item)
        {
            // A second drink does not start over the first, nor while bandaging.
            if (!Drunk(item) || _self == null || !_self.IsAlive || Active
                || _self.Bandaging != null && _self.Bandaging.Active)
                return false;

            _item = item;
            _progress = 0f;
            _nextSip = 0f;

            // An item with its own drinking sound plays it once here, instead of
            // the repeated sips below.
            if (item.UseSound != null)
            {
                // Infinity keeps the sip sounds off for the whole drink.
                _nextSip = float.PositiveInfinity;

                // Nothing is played on a headless run.
                if (!Headless.Active)
                    AudioSource.PlayClipAtPoint(item.UseSound, transform.position, 0.8f);
            }

            return true;
        }

        /// <summary>Knocked out of you, or the hand taken off of it.</summary>
        public void Stop()
        {
            if (!Active) return;

            // Has what there was of it.
            Had(_progress);

            _item = null;
        }

        void Update()
        {
            if (!Active) return;

            // Any of these interrupts it, and what was drunk so far is still had.
            if (_self == null || !_self.IsAlive || _self.IsStaggered || _self.IsRolling
                || _self.IsSprinting || _self.IsGuarding || _self.AttackPressed || _self.OffAttackPressed)
            {
                Stop();
                return;
            }

            var mouth = Mouth();

            if (_hands != null) _hands.Touch(mouth);

            if (Time.time >= _nextSip)
            {
                // One sip every 0.45 to 0.65 seconds while it lasts.
                _nextSip = Time.time + UnityEngine.Random.Range(0.45f, 0.65f);
                GameSounds.At("World/Work/Drink", mouth, 0.7f);
            }

            // Impaired hands drink more slowly.
            var shaken = _self.Impairment != null ? _self.Impairment.Hands : 0f;
            // E.g. with no UseTime of its own and hands half gone: 1.4 * 1.5 = 2.1 seconds to
            // finish.
            _progress += Time.deltaTime / ((_item.UseTime > 0f ? _item.UseTime : takes) * (1f + shaken));
            if (_progress >= 1f)
            {
                // The item is cleared only after Had, which reads it, and a later Stop then does
                // nothing.
                Had(1f);
                _item = null;
            }
        }

        /// <summary>
        /// Takes in the given share of the item's food and effects.
        /// </summary>
        void Had(float share)
        {
            share = Mathf.Clamp01(share);

            // Less than a twentieth drunk gives nothing at all.
            if (_item == null || share < 0.05f) return;

            Hunger.Ate(_self, _item, share);

            // A rush is the local player's alone.
            if (_self == PlayerMovement.Local)
                foreach (Effect e in _item.Effects)
                    if (e.type == EffectType.Rush) Rush.Start(e.duration * share);

            // Food and the rush, whose duration scales by the share, are taken before this even
            // without stats.
            if (_stats == null) return;

            // Only the value scales with the share. Duration and cooldown are the item's in full.
            foreach (Effect e in _item.Effects)
                _stats.AddEffect(e.type, e.value * share, e.duration, e.cooldown);
        }

        Vector2 Mouth()
        {
            var face = _head != null ? _head.Renderer : null;
            // Without a face renderer, it uses a point just above where the body is drawn.
            if (face == null) return _self.Drawn + Vector2.up * 0.35f;

            var bounds = face.bounds;
            // It sits 0.4 of the half-width toward the facing, and 30% of the way up the face.
            return new Vector2(bounds.center.x + _self.FacingVector.x * bounds.extents.x * 0.4f,
                               bounds.min.y + bounds.extents.y * 0.6f);
        }
    }
}
