using Core;
using Camera;
using Net.Combat;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// Being rung by a blow to the head: a level from 0 to 1 that fades over a few
    /// seconds, takes from the hands, may knock the body down or make it reel, and
    /// whites out the player's view for a moment.
    /// </summary>
    public class Concussion : MonoBehaviour
    {
        /// <summary>
        /// Time the local player last felt a ring. Negative infinity keeps the flash at 0 until the
        /// first blow.
        /// </summary>
        private static float _playerStruck = float.NegativeInfinity;

        /// <summary>
        /// How bad it has got, from 0 - the head is not rung at all - to 1, as bad
        /// as a blow can do it.
        /// </summary>
        public float Level { get; private set; }
        /// <summary>
        /// Follows Level only for the local player's body. Apply sets it, and Mend and the reset
        /// clear it.
        /// </summary>
        public static float PlayerLevel { get; private set; }

        /// <summary>
        /// How much of the view to white out, 0 to 1, in the HUD: full the moment a
        /// blow is felt, fading over 0.6 seconds, and scaled by how hard that blow rang.
        /// </summary>
        public static float PlayerFlash
        {
            get
            {
                // A stamp ahead of the clock would clamp to a full flash, so this returns none
                // instead.
                if (Time.time < _playerStruck) return 0f;
                // E.g. 0.3 s after a blow of 0.5: (1 - 0.3 / 0.6) * 0.5 = 0.25, and 0 from 0.6 s
                // on.
                return Mathf.Clamp01(1f - (Time.time - _playerStruck) / 0.6f)
                       * _playerStruckHard;
            }
        }

        static float _playerStruckHard;

        /// <summary>
        /// Clears the player's statics, so a later run in the same process does not
        /// start from the one before it.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            PlayerLevel = 0f;
            _playerStruck = float.NegativeInfinity;
            _playerStruckHard = 0f;
        }

        /// <summary>
        /// Seconds after one ringing blow before the next can make it reel or knock it
        /// down again: a blow inside this still adds to the level, it just does not
        /// reel it again from the start.
        /// </summary>
        [Tooltip("Seconds after it reels from one ringing blow before another can make it reel again - it sways and is slow, but a quick weapon cannot keep it reeling blow after blow.")]
        [Min(0f)]
        public float reelEvery = 2.5f;

        /// <summary>
        /// Starts in the past so the first ringing blow can always reel or knock it down.
        /// </summary>
        float _reelAgainAt = float.NegativeInfinity;

        // ---------------------------------------------------------------------

        [Tooltip("The least a crushing blow to the head has to be to ring it at all, after any helmet took its share.")]
        [Min(0)] public float minDamage = 18f;

        [Tooltip("How much harder than that it has to be to ring it as hard as it gets.")]
        [Min(1)] public float fullForce = 26f;

        [Tooltip("Share of what a helmet took out of the blow that still rings the head - the steel spreads it, the padding takes most of the rest.")]
        [Range(0, 1)] public float helmetRing = 0.25f;

        [Tooltip("Seconds it takes to wear off - a light one, and the worst.")]
        public Vector2 lasts = new Vector2(3f, 12f);

        [Tooltip("As hard as this or harder, it may go down.")]
        [Range(0, 1)] public float knockedDown = 0.8f;

        [Tooltip("Chance it goes down, rung as hard as it gets - less the nearer the line it is.")]
        [Range(0, 1)] public float downChance = 0.3f;

        [Tooltip("Seconds on the ground - a knee and straight back up, not lying there.")]
        public Vector2 downFor = new Vector2(0.1f, 0.35f);

        [Tooltip("Seconds getting back up from it - scrambled up, not slow.")]
        [Min(0.05f)] public float scrambleUp = 0.35f;

        [Tooltip("How much it takes from the hands - the grip and the aim - against the head.")]
        [Range(0, 1)] public float clumsy = 0.5f;

        Character _body;
        Impairment _impairment;
        float _fadeRate;

        void Awake()
        {
            _body = GetComponent<Character>();
            _impairment = GetComponent<Impairment>();
        }

        /// <summary>Rung by a blunt blow to the head, after any helmet took its share.</summary>
        public void Blow(float force, float throughArmour, WoundKind kind, bool helmet,
                         Vector2 direction, float ring = 1f)
        {
            if (_body == null || !_body.IsAlive || kind != WoundKind.Blunt) return;

            // throughArmour is what got past the helmet, and helmetRing of what it stopped is
            // added back. E.g. force 40 with 20 through at 0.25 gives 20 + 0.25 * 20 = 25. Min
            // keeps a through value above force from lowering it.
            float through = helmet
                ? Mathf.Lerp(Mathf.Min(throughArmour, force), force, helmetRing)
                : force;
            float hit = through * ring;

            // Below the line nothing happens at all: no level, no reel, no flash.
            if (hit < minDamage) return;

            // fullForce counts from minDamage. With 18 and 26, a hit of 18 rings 0.3, 31 rings
            // 0.65, and 44 or more rings 1.
            float level = Mathf.Lerp(0.3f, 1f, Mathf.Clamp01((hit - minDamage) / fullForce));
            Level = Mathf.Clamp01(Level + level);
            // The rate comes from the new total and holds until the next ring, so a level drains
            // in about Level * lasts seconds: 1 takes 12 s, 0.3 about 1.7 s.
            _fadeRate = 1f / Mathf.Lerp(lasts.x, lasts.y, Level);

            // 0 at the knockedDown line and 1 at full. At 0.9 with the defaults it is 0.5, which
            // gives a 0.15 chance to go down.
            float hardness = Mathf.InverseLerp(knockedDown, 1f, Level);
            float reeling = 0f;

            // Knocked down or made to reel only once per window, not on every
            // ring in a run of them.
            if (Time.time >= _reelAgainAt)
            {
                // The window starts either way, whether it goes down or reels.
                _reelAgainAt = Time.time + reelEvery;

                if (Level >= knockedDown && Random.value < downChance * hardness
                    && _body.TryGetComponent<FallOver>(out var fall))
                {
                    // A blow with no direction throws it down some random way.
                    fall.Fall(direction.sqrMagnitude > 1e-4f ? direction : Random.insideUnitCircle,
                              Mathf.Lerp(downFor.x, downFor.y, hardness),
                              scrambleUp, false);
                }
                else
                {
                    // A beat to sway before it moves again.
                    reeling = Level * 1.2f;
                    _body.Stagger(reeling);
                }
            }

            // Records this blow's share, not the total, with a reel of 0 inside the window.
            BlowRecord.Rang(_body, level, reeling);

            // The flash and the shake follow this blow's level, not the built-up total.
            Felt(level);
        }

        /// <summary>
        /// Rung without a blow being worked out - the level and the reel given directly.
        /// </summary>
        public void Ring(float hard, float reel)
        {
            if (_body == null || !_body.IsAlive || (hard <= 0f && reel <= 0f)) return;

            if (hard > 0f)
            {
                Level = Mathf.Clamp01(Level + hard);
                _fadeRate = 1f / Mathf.Lerp(lasts.x, lasts.y, Level);
            }

            if (reel > 0f)
            {
                // A direct reel restarts the window too, so a Blow just after it only adds to the
                // level.
                _reelAgainAt = Time.time + reelEvery;
                _body.Stagger(reel);
            }

            // With only a reel, Felt skips the flash but still applies the level.
            Felt(hard);
        }

        /// <summary>Nothing left of it.</summary>
        public void Mend()
        {
            Level = 0f;
            // Only the local player's body clears the HUD statics.
            if (PlayerMovement.Mine(_body))
            {
                PlayerLevel = 0f;
                _playerStruckHard = 0f;
            }
            Apply();
        }

        /// <summary>
        /// Takes the given share off what there is.
        /// </summary>
        public void Settle(float share)
        {
            if (Level <= 0f) return;

            // The fade rate is left as it was, and a share of 1 clears it.
            Level *= 1f - Mathf.Clamp01(share);
            Apply();
        }

        void Felt(float hard)
        {
            if (PlayerMovement.Mine(_body) && hard > 0f)
            {
                // A new blow replaces the flash rather than adding to one still fading.
                _playerStruck = Time.time;
                _playerStruckHard = hard;

                // The harder the ring, the harder the shake.
                CameraShaker.Shake(CameraShaker.Kind.PlayerHurt, 1.5f + hard * 2.5f);

                // The knock is felt in the eyes, not just the feet.
                CameraFeel.Current?.Punch(0.12f * hard);
            }

            Apply();
        }

        void Update()
        {
            // A head that is not rung does no work and claims nothing each frame.
            if (Level <= 0f) return;

            // Floored at 0 so the early return above stops the updates once it is gone.
            Level = Mathf.Max(0f, Level - _fadeRate * Time.deltaTime);
            Apply();
        }

        void Apply()
        {
            if (PlayerMovement.Mine(_body)) PlayerLevel = Level;

            // is null skips Unity's null check, so this looks again only if none was ever found. A
            // destroyed one stops at the next line.
            if (_impairment is null) _impairment = GetComponent<Impairment>();
            if (_impairment == null) return;

            // Keyed by this component, so a level of 0 takes both claims off. With the default
            // clumsy, the hands get half the level.
            _impairment.Set(this, Impairment.Part.Head, Level);
            _impairment.Set(this, Impairment.Part.Hands, Level * clumsy);
        }

        void OnDisable()
        {
            // Takes its claims off the Impairment while it is disabled.
            Level = 0f;
            Apply();
        }
    }
}
