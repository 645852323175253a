using System.Collections.Generic;
using UnityEngine;
using Audio;
using Environment;
using World;

namespace Player
{
    /// <summary>
    /// A body that is on fire: it burns for a while and takes harm, and while it is alive and not the
    /// player it panics, runs about, screams and can set the ground alight behind it.
    /// </summary>
    public class Burning : MonoBehaviour
    {
        [Tooltip("Seconds it burns on somebody else, standing still. Running about burns it off faster.")]
        public Vector2 fuel = new(10f, 16f);

        [Tooltip("Seconds it burns on the player, standing still.")]
        public float playerFuel = 5f;

        [Tooltip("Harm per second to somebody else.")]
        public float damage = 9f;

        [Tooltip("Harm per second to the player - kinder.")]
        public float playerDamage = 4f;

        [Tooltip("How much faster it burns off at a flat-out run, on somebody else and on the player.")]
        public Vector2 runningPutsOut = new(1.5f, 3f);

        [Tooltip("Seconds of it a roll smothers.")]
        public float rollPutsOut = 2.5f;

        [Tooltip("Chance somebody else lets go of what they are holding when they go up.")]
        [Range(0f, 1f)] public float dropChance = 0.5f;

        [Tooltip("Seconds a body burns on once dead.")]
        public float corpseBurns = 20f;

        [Tooltip("Chance, twice a second, that running about on fire sets the ground going behind them.")]
        [Range(0f, 1f)] public float dropsFire = 0.06f;

        Character _who;
        bool _player;
        Fire _fire;
        float _left;

        // Harm accrued but not yet dealt; paid into the body every 0.4 seconds.
        float _owed;
        float _nextTick;
        float _nextTurn;
        float _nextTrail;
        Vector2 _running;
        bool _wasRolling;
        bool _wasAlive = true;
        ActiveRagdoll _flail;

        /// <summary>Whether it is lit right now.</summary>
        public bool IsLit { get; private set; }

        /// <summary>Sets a body on fire, adding the component if it has none.</summary>
        public static Burning Ignite(Character who)
        {
            if (who == null) return null;
            if (!who.TryGetComponent(out Burning burning))
                burning = who.gameObject.AddComponent<Burning>();
            // A fire that was only shown gives way to a real one, lit afresh
            if (burning._shown)
            {
                burning._shown = false;
                burning.PutOut();
            }
            burning.Catch();
            return burning;
        }

        /// <summary>Is this body alight right now.</summary>
        public static bool IsBurning(Character who) =>
            who != null && who.TryGetComponent(out Burning burning) && burning.IsLit;

        /// <summary>Shows or hides a fire on a body that only displays it: it neither panics nor burns out.</summary>
        public static void Show(Character who, bool lit)
        {
            if (who == null) return;
            if (!who.TryGetComponent(out Burning burning))
            {
                // Somebody who has never been on fire needs no component to be put out
                if (!lit) return;
                burning = who.gameObject.AddComponent<Burning>();
            }
            if (!burning.IsLit) burning._shown = true;
            if (lit) burning.Catch();
            else burning.PutOut();
        }

        /// <summary>True for a fire that is only shown on the body.</summary>
        bool _shown;
        float _nextScream;
        HumanVoice _voice;

        void Catch()
        {
            if (_who == null) _who = GetComponent<Character>();
            _player = _who is PlayerMovement;

            float fuel = _player ? playerFuel : Random.Range(this.fuel.x, this.fuel.y);
            // Max means lighting it again can only top the fuel up, never shorten it. A corpse
            // gets corpseBurns instead.
            _left = Mathf.Max(_left, _who.IsAlive ? fuel : corpseBurns);
            // While it is already lit, catching again only refuels. The fire, the chance to drop
            // and the panic happen once per lighting.
            if (IsLit) return;

            IsLit = true;
            _wasAlive = _who.IsAlive;

            // A body's fire object is kept between lightings and relit. It is built from the
            // hurtboxes this body owns that have a renderer.
            if (_fire == null)
            {
                var spots = new List<Hurtbox>();
                foreach (Hurtbox hurtbox in Hurtbox.All)
                    if (hurtbox != null && hurtbox.Owner == _who && hurtbox.Renderer != null)
                        spots.Add(hurtbox);
                _fire = Fire.OnBody(_who, spots);
            }
            else _fire.SetLit(true);

            // A living NPC may drop whatever it is holding when it goes up
            if (!_player && _who.IsAlive && !_shown && Random.value < dropChance)
            {
                CharacterInventory inventory = _who.GetComponentInChildren<CharacterInventory>();
                if (inventory != null) inventory.Drop(weapon: true);
            }

            // The player, a corpse and a shown fire never panic or flail.
            if (_player || !_who.IsAlive || _shown) return;
            _running = Random.insideUnitCircle.normalized;
            _nextTurn = 0f;

            _flail = _who.GetComponentInChildren<ActiveRagdoll>(true);
            if (_flail != null) _flail.Flailing = true;
        }

        void Update()
        {
            if (!IsLit || _who == null) return;

            // A shown fire only screams; it does not run or burn out
            if (_shown)
            {
                if (_who.IsAlive) Scream();
                return;
            }

            float dt = Time.deltaTime;
            bool alive = _who.IsAlive;

            // The panic stops the moment somebody dies in it, and the body burns on
            if (_wasAlive && !alive)
            {
                Calm();
                _left = Mathf.Max(_left, corpseBurns);
            }
            _wasAlive = alive;

            // A corpse takes no harm, does not run and makes no fire trail or scream, but its fire
            // still counts down.
            if (alive)
            {
                Burn(dt);
                Panic();
                Trail();
                Scream();
            }

            // PutOutRate can itself take a roll's worth off _left, so a roll and the frame's
            // burn-down both count on the same frame.
            _left -= dt * PutOutRate(alive);
            if (_left <= 0f) PutOut();
        }

        /// <summary>
        /// How fast it goes out, per second: running, a fresh roll and rain outside all speed it up.
        /// </summary>
        float PutOutRate(bool alive)
        {
            float rate = 1f;

            if (alive && _who.rb != null)
            {
                float speed = _who.maxSpeed * _who.SpeedMultiplier;
                // Zero up to 60% of top speed, full at 150%. With speed 5: zero at 3, full at 7.5.
                // At a full run the rate is 2.5 for somebody else and 4 for the player.
                float hard = Mathf.Clamp01((_who.rb.linearVelocity.magnitude - speed * 0.6f) / (speed * 0.9f));
                rate += hard * (_player ? runningPutsOut.y : runningPutsOut.x);

                // A roll smothers some of it once, when it starts
                if (_who.IsRolling && !_wasRolling) _left -= rollPutsOut;
                _wasRolling = _who.IsRolling;
            }

            // Rain puts it out faster, unless the body is under cover
            WeatherSystem weather = WeatherSystem.Instance;
            if (weather != null && weather.Rain > 0.01f && !InteriorZone.Covers(_who.transform.position))
                rate += weather.Rain * 2f;

            return rate;
        }

        void Burn(float dt)
        {
            // Harm builds up every frame but is dealt in lumps. At 9 per second, that is about 3.6
            // every 0.4 seconds.
            _owed += dt * (_player ? playerDamage : damage);
            if (Time.time < _nextTick || _who.Health == null) return;

            _nextTick = Time.time + 0.4f;
            _who.Health.Suffer(_owed);
            _owed = 0f;
        }

        /// <summary>Runs off in the direction last picked, and picks again every 0.35 to 0.9 seconds.</summary>
        void Panic()
        {
            if (_player) return;

            if (Time.time >= _nextTurn)
            {
                _nextTurn = Time.time + Random.Range(0.35f, 0.9f);
                // A 15% chance of turning right round, otherwise a swerve of up to 70 degrees.
                // Rotating keeps _running a unit vector.
                float turn = Random.value < 0.15f ? 180f : Random.Range(-70f, 70f);
                _running = Quaternion.Euler(0f, 0f, turn) * (Vector3)_running;
            }
            _who.Panic = _running;
        }

        void Scream()
        {
            if (_player || Time.time < _nextScream) return;
            _nextScream = Time.time + Random.Range(0.9f, 1.8f);
            if (_voice == null) _voice = _who.GetComponentInChildren<HumanVoice>(true);
            if (_voice != null) _voice.Scream();
        }

        /// <summary>
        /// A burning body running about can set the ground alight where it stands, checked twice a second.
        /// </summary>
        void Trail()
        {
            if (Time.time < _nextTrail || dropsFire <= 0f) return;
            _nextTrail = Time.time + 0.5f;
            // The half-second clock moves on even when no fire is dropped. Below 1 m/s nothing is
            // ever dropped.
            if (_who.rb == null || _who.rb.linearVelocity.sqrMagnitude < 1f || Random.value >= dropsFire) return;

            Vector2 at = new(_who.transform.position.x, _who.GroundY);

            // No fire is started under cover
            if (InteriorZone.Covers(at)) return;
            Fire.Start(at, 0f, null, 0.35f, 5f, Fire.Spreading.Local);
        }

        /// <summary>Puts it out.</summary>
        public void PutOut()
        {
            // Putting it out twice does nothing the second time.
            if (!IsLit) return;
            IsLit = false;
            _left = 0f;
            Calm();
            if (_fire != null) _fire.SetLit(false);
        }

        void Calm() { if (_who != null) _who.Panic = null; if (_flail != null) _flail.Flailing = false; }

        void OnDestroy()
        {
            // The fire was spawned on its own (Fire.OnBody), so it does not go with the body
            Calm();
            // The fire lives apart from this component, so it is destroyed here by hand.
            if (_fire != null) Destroy(_fire.gameObject);
        }
    }
}
