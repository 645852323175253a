using Audio;
using static Core.Enums;
using Environment;
using UnityEngine;
using World;

namespace Player
{
    /// <summary>
    /// A severed limb or a struck thing, flying: thrown along the floor with a hop and a
    /// spin, bouncing and rolling until it stops, leaving blood behind it as it goes.
    ///
    /// Its joints are taken off and its body stops simulating, so it moves as a plain
    /// transform: a point on the floor with a height over it, under simple gravity, turned
    /// back by walls and the arena's edge. A thing that had its own simulation gets it back
    /// when it comes to rest.
    /// </summary>
    public class FlyingPart : MonoBehaviour
    {
        const float Gravity = 9f;
        const float Settled = .06f; // below this speed, it stays where it landed and winds down
        Vector2 _ground; // where it is on the floor - it flies like a point on the floor
        float _height;
        Vector2 _velocity;
        float _rise, _spin;
        int _bounces;
        bool _rolls; // a part that rolls turns with the distance it goes; one that doesn't just spins
        float _radius; // for the roll - the distance it travels per turn of itself

        /// <summary>Still in the air or sliding along the floor.</summary>
        public bool Moving { get; private set; }

        /// <summary>Off the floor right now.</summary>
        public bool Airborne => Moving && _height > .001f;

        public float GroundY => _ground.y;

        /// <summary>
        /// A part of a character, flung - <paramref name="velocity"/> along the floor, given a
        /// kick up of <paramref name="rise"/> and a spin of <paramref name="spin"/> degrees a
        /// second. Added on if it is not one already.
        /// </summary>
        public static FlyingPart Launch(Transform part, float groundY, Vector2 velocity,
            float rise, float spin, bool rolls)
        {
            var flying = part.GetComponent<FlyingPart>();
            if (flying == null) flying = part.gameObject.AddComponent<FlyingPart>();
            flying.Throw(groundY, velocity, rise, spin, rolls);
            return flying;
        }

        /// <summary>What to play when one of these lands - null for the usual landing sound,
        /// an empty string to play nothing.</summary>
        public string LandSet { get; set; }

        /// <summary>
        /// A thing struck loose - kicked away, not cut off - flung a little slower than
        /// <paramref name="velocity"/> with a hop and a spin. It bleeds nothing, and lands
        /// with the knock of <paramref name="sound"/>, or silently with none. A thing with a
        /// simulation of its own gets it back when it comes to rest.
        /// </summary>
        public static FlyingPart Toss(Transform thing, float groundY, Vector2 velocity,
            HitMaterial? sound)
        {
            var body = thing.GetComponent<Rigidbody2D>();
            // Launch turns its simulation off; one that had it is handed it back when the fling ends.
            bool restore = body != null && body.simulated;
            var flying = Launch(thing, groundY,
                velocity * .55f + Random.insideUnitCircle * .35f, // a little less than the hit carried
                Random.Range(.9f, 1.5f), Random.Range(-420f, 420f), false);
            // Throw never touches these three, so they hold through any later Kick.
            flying._clean = true;
            flying._sound = sound;
            flying.LandSet = null; // the usual landing sound, for its material
            flying._restore = restore ? body : flying._restore;
            return flying;
        }

        bool _clean;
        HitMaterial? _sound;
        Rigidbody2D _restore; // the body to give its simulation back to when it settles

        /// <summary>
        /// Stops a part flying - for one that is grabbed out of the air: it is in somebody's
        /// hand now, so it must stop moving on its own.
        /// </summary>
        public static void Halt(Transform thing)
        {
            if (thing != null && thing.TryGetComponent(out FlyingPart flying)) Destroy(flying);
        }

        /// <summary>
        /// The floor under a thing - the one it is flying over while it is in the air, or
        /// <paramref name="fallback"/> otherwise.
        /// </summary>
        public static float GroundUnder(Transform thing, float fallback)
        {
            if (thing != null && thing.TryGetComponent(out FlyingPart flying) && flying.Airborne)
                return flying.GroundY;
            return fallback;
        }

        void Throw(float groundY, Vector2 velocity, float rise, float spin, bool rolls)
        {
            // Taken off every joint it had, so nothing it was held with can pull it back
            // where it was.
            foreach (var joint in GetComponents<Joint2D>()) Destroy(joint);
            // It is moved by hand from here on, so its body stops simulating.
            if (TryGetComponent(out Rigidbody2D body))
            {
                if (_clean && body.simulated) _restore = body; // a thing set off again after it came to rest
                body.simulated = false;
            }
            // A point on the floor with a height over it, the floor no higher than where it starts.
            var start = (Vector2)transform.position;
            // The floor stays at or under the start, so the height never begins below zero.
            _ground = new Vector2(start.x, Mathf.Min(groundY, start.y));
            _height = start.y - _ground.y;
            _velocity = velocity;
            _rise = rise;
            _spin = spin;
            _bounces = 0;
            _rolls = rolls;
            _radius = Radius();
            Moving = true;
        }

        /// <summary>
        /// Kicks it along the floor again: <paramref name="direction"/> is the way it goes,
        /// <paramref name="force"/> how hard, 0..1.
        /// </summary>
        public void Kick(Vector2 direction, float force)
        {
            if (direction.sqrMagnitude < 1e-4f) direction = Random.insideUnitCircle;
            // At rest, the floor goes just under where it lies, so it sets off .02 up.
            float under = Moving ? _ground.y : transform.position.y - .02f; // carry on where it was
            // Force 1 gives speed 1.3, rise 1.2 and spin up to 900 degrees a second. Force 0 gives
            // .4, .4 and up to 300.
            Throw(under, direction.normalized * (.4f + force * .9f), .4f + force * .8f,
                Random.Range(-600, 600f) * (.5f + force), _rolls);
        }

        float Radius()
        {
            var drawn = GetComponent<SpriteRenderer>();
            if (drawn == null) drawn = GetComponentInChildren<SpriteRenderer>(); // an arm is drawn further down
            if (drawn == null || drawn.sprite == null) return .08f;
            // At least .03, so the roll below never divides by zero.
            return Mathf.Max(.03f, Mathf.Min(drawn.bounds.extents.x, drawn.bounds.extents.y));
        }

        void Update()
        {
            if (!Moving) return;
            // Capped so one long frame can't carry it past a wall check or deep under the floor in
            // one step.
            float dt = Mathf.Min(Time.deltaTime, .05f);

            // After a bounce the height is zero but the rise is not, so it stays in the air. Only
            // a landing that zeroes the rise hands it to the floor.
            if (_height > 0 || Mathf.Abs(_rise) >= .01f)
            {
                _rise -= Gravity * dt;
                _height += _rise * dt;
                // About 2% off a frame at 60 frames a second.
                _velocity *= 1f / (1 + .05f * 24f * dt); // a little air under it
                transform.Rotate(0, 0, _spin * dt);
                if (_height <= 0) Land();
            }
            else
            {
                // At 60 frames a second a roller keeps about .92 of its speed a frame, a slider
                // about .81.
                _velocity *= 1f / (1 + (_rolls ? 5f : 14f) * dt); // a ball rolls a while; a thrown body slides out quick
                // Distance over radius is the turn in radians, negated so moving right turns it
                // clockwise.
                if (_rolls) transform.Rotate(0, 0, -_velocity.x / _radius * Mathf.Rad2Deg * dt);
                else transform.Rotate(0, 0, _spin * dt);
                _spin *= 1f / (1 + 10f * dt);
                // A chance each frame that grows with speed: at 1 unit a second and 60 frames,
                // about one frame in ten drips.
                if (!_clean && Random.value < _velocity.magnitude * dt * 6f) Blood.Drip(_ground, .01f);
                // Once under Settled it stops for good, and Update returns early until a new
                // Throw.
                if (_velocity.sqrMagnitude < Settled * Settled)
                {
                    Moving = false;
                    if (_restore != null) // its own simulation again, where it has come to rest
                    {
                        _restore.simulated = true;
                        // Moved to where it rests and stilled, so the body doesn't carry on from
                        // its old state.
                        _restore.position = transform.position;
                        _restore.rotation = transform.eulerAngles.z;
                        _restore.linearVelocity = Vector2.zero;
                        _restore.angularVelocity = 0;
                        _restore = null;
                    }
                }
            }

            var next = _ground + _velocity * dt;
            float above = Mathf.Max(.05f, _height); // climbs over something that is ground-high only
            // A wall or the arena's edge in the way, and it was not already past one - it bounces back.
            if (_velocity.sqrMagnitude > 1e-4f
                && ((WorldLight.HeightVolume.SolidAtAny(next, above) != null && WorldLight.HeightVolume.SolidAtAny(_ground, above) == null)
                    || (Modes.Brawl.ArenaBorder.Outside(next) && !Modes.Brawl.ArenaBorder.Outside(_ground))))
            {
                _velocity *= -.3f;
                _spin *= -.5f;
            }
            else _ground = next;
            transform.position = new Vector3(_ground.x, _ground.y + Mathf.Max(0, _height), transform.position.z);
        }

        void Land()
        {
            // The rise is negative on the way down, so this is the speed it comes in at.
            float impact = -_rise;
            _height = 0;
            _bounces++;

            if (_clean)
            {
                // a thing knocked loose knocks with its own material; with none, silently
                const float Loudness = 5f;
                if (_sound.HasValue)
                {
                    if (impact > .8f)
                        ImpactEffects.Hit(_sound.Value, _ground, Vector2.up, Mathf.Clamp01(impact / Loudness) * .6f);
                }
            }
            else
            {
                // Impact 2 gives 4 splats, and always between 1 and 6.
                int splats = Mathf.RoundToInt(Mathf.Clamp(impact * 2, 1, 6));
                for (int i = 0; i < splats; i++)
                {
                    var off = Random.insideUnitCircle * impact * .5f;
                    Blood.Drip(_ground, .02f, new Vector3(off.x, off.y, Random.Range(.3f, 1f) * impact * .3f));
                }
            }
            if (impact > 1.5f) ImpactEffects.Dust(_ground, Mathf.Clamp01(impact / 6f) * .5f);

            // The landing itself, on the first two bounces: the usual sound unless a set of
            // its own is given, and nothing for an empty one.
            if (impact > .8f && _bounces <= 2)
            {
                // Impact 2.5 is .5 on the first landing and .25 on the second.
                float landVolume = Mathf.Clamp01(impact / 5f) * (_bounces == 1 ? 1f : .5f);
                if (LandSet == null) CombatSounds.Landed(_ground, _clean, _sound, landVolume);
                else if (LandSet.Length > 0) GameSounds.At(LandSet, _ground, Mathf.Lerp(.4f, 1f, landVolume), 8f, AudioBus.World);
            }

            // Only the first two landings bounce, and only hard ones. Impact 3 on a roller rises
            // again at 1.2 with .55 of its speed.
            if (impact > 1.2f && _bounces < 3)
            {
                _rise = impact * (_rolls ? .4f : .3f);
                _velocity *= _rolls ? .55f : .35f;
                _spin *= -.5f;
            }
            else
            {
                _rise = 0;
                _spin *= .3f;
            }
        }
    }
}
