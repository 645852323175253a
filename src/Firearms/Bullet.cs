/*
 * Simulates a single projectile as a point on the floor plane plus a separate height above it,
 * drawn at ground.y + height, and moves it each frame in sub-steps of at most 1.5 m. The static
 * factories choose the mode. Fire and Launched build an authoritative bullet, never on a client,
 * with a kinematic body and a WeaponDamage that strikes hurtboxes and shields. Predicted and
 * Replay build cosmetic bullets that follow the same route and only show or record where they
 * stop. Each sub-step clips its segment against the ground, height volumes (drilling through a
 * budget of wood), tanks, energy fields and bodies, and the earliest fraction of the step wins;
 * piercing state persists across steps. Stop ends the flight, sends any pending impact report
 * once, and starts a fade after which Update destroys the object.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Firearms
{
    public class Bullet : MonoBehaviour
    {
        /// <summary>
        /// Settings for one shot, copied whole into the bullet by Launch. speed is raised to at
        /// least 1; a positive height replaces the muzzle-above-floor height; glance is the chance
        /// per strike that pierce is zeroed; a non-null look selects the sprite bolt instead of the
        /// line tracer.
        /// </summary>
        public struct Shot
        {
            public float speed;
            public float gravity;
            public float drag;
            public float damage;
            public float poise;
            public float pierce;
            public float lifetime;
            public float height;
            public float glance;
            public bool pastGuards;
            public int through;           // corps que le tir peut traverser
            public float keeps;           // part de la force qu'il garde à chaque corps traversé
            public float woodDepth;       // bois qu'il perce en profondeur (m), puis s'arrête
            public float tracerLength;
            public float tracerWidth;
            public ShotLook look;
            public Color tracerHead;
            public Color tracerTail;
            public Player.WeaponSounds own;
        }

        /// <summary>
        /// Per-step record of wood drilling, with positions given as fractions of the current
        /// sub-step: drilled is metres spent inside drilled volumes, entered is where wood was
        /// first met, and left is where the shot came out; -1 means not this step.
        /// </summary>
        struct Wood
        {
            public float drilled;
            public float entered;
            public float left;
        }

        /// <summary>
        /// Buffers shared by every bullet. Each linecast or overlap fills them and is read out
        /// before the next call reuses them, so no more than 16 hits are seen per linecast.
        /// </summary>
        static readonly RaycastHit2D[] Hits = new RaycastHit2D[16];
        static readonly Collider2D[] Near = new Collider2D[24];
        /// <summary>
        /// Candidates gathered by StrikeAlong: fraction along the step, collider, contact point,
        /// the host's transform and the host's position while rewound.
        /// </summary>
        static readonly List<(float, Collider2D, Vector2, Transform, Vector2)> Struck = new List<(float, Collider2D, Vector2, Transform, Vector2)>();
        /// <summary>
        /// Spacing in metres between the wall samples taken by WallAlong.
        /// </summary>
        const float SampleStep = 0.1f;
        /// <summary>
        /// Added to a body's or shield's depth so a shot grazing the edge of its floor band still
        /// counts.
        /// </summary>
        const float DepthSlack = 0.05f;
        /// <summary>
        /// Extra radius in metres used both to look for nearby bodies and for the lag-compensation
        /// rewind.
        /// </summary>
        const float NearBodies = 2.5f;
        /// <summary>
        /// One material shared by all line tracers, created on first use.
        /// </summary>
        static Material _tracerMaterial;

        Rigidbody2D _body;
        Player.WeaponDamage _damage;
        LineRenderer _tracer;
        SpriteRenderer _bolt;
        SpriteRenderer _boltHalo;
        UnityEngine.Rendering.Universal.Light2D _boltLight;
        float _boltLength;                         // longueur du sprite de trait
        /// <summary>
        /// Light intensity while flying; replaced by the look's lightStrength when a light is made.
        /// </summary>
        float _boltStrength = 1.3f;
        const float HaloAlpha = 0.28f;
        Player.Character _shooter;
        Shot _shot;
        /// <summary>
        /// _ground and _height, with their velocities, are the whole flight state; Drawn adds the
        /// height to the ground y for everything shown or cast against bodies.
        /// </summary>
        Vector2 _ground;
        float _height;
        Vector2 _groundVelocity;
        float _heightVelocity;
        Vector2 _start;
        float _life;
        bool _flying;
        bool _cosmetic;
        bool _meetsBodies;
        /// <summary>
        /// Server ticks subtracted from the current tick to get _judgeAt, the tick at which bodies
        /// are rewound for hit checks; zero disables rewinding.
        /// </summary>
        double _viewLag;
        double _judgeAt;
        /// <summary>
        /// Time of the last Update, so Update can measure its own step.
        /// </summary>
        double _clock;
        /// <summary>
        /// Zero means the bullet has no network identity and plays its impact sounds locally; any
        /// other value makes it record materials for the report sent by Tell.
        /// </summary>
        uint _networkBody;
        uint _networkToken;
        uint _networkSequence;
        /// <summary>
        /// Filled only for Predicted shots, describing where and on what the shown bullet stopped.
        /// </summary>
        TracerNote _note;
        Vector2 _arrivePoint;
        /// <summary>
        /// Armed by StopWhenAt: the bullet stops once its drawn point reaches _arrivePoint.
        /// </summary>
        bool _arriving;
        System.Action _arrive;
        /// <summary>
        /// Impact waiting to be sent by Tell; ImpactKind.None means nothing is pending.
        /// </summary>
        ImpactKind _impactKind;
        Core.Enums.HitMaterial _impactMaterial;
        BoxCollider2D _box;
        int _passed;                               // corps traversés
        float _woodLeft;                           // bois encore à percer devant lui (m)
        /// <summary>
        /// Wood volumes accepted for drilling. Add returns false for a volume already present, so
        /// each one is paid for only once.
        /// </summary>
        readonly HashSet<WorldLight.HeightVolume> _drilled = new HashSet<WorldLight.HeightVolume>();
        readonly HashSet<Object> _gone = new HashSet<Object>();   // corps déjà traversés ou frappés
        /// <summary>
        /// Seconds of fade left after Stop; Update destroys the object when it runs out.
        /// </summary>
        float _fade;
        bool _flybyHeard;
        AudioSource _crack;
        AudioClip _crackClip;
        /// <summary>
        /// Time at which the flyby crack passes the listener; Stop fades the crack if it comes more
        /// than 0.02 s before this.
        /// </summary>
        double _crackPasses;

        /// <summary>
        /// Snapshot of the flight state; Launched and Replay take one back to start a bullet from
        /// it.
        /// </summary>
        public GunFlight Flight => new()
        {
            Ground = _ground,
            Height = _height,
            Velocity = _groundVelocity,
            Vertical = _heightVelocity
        };

        /// <summary>
        /// Called after creation; a non-zero body makes impact sounds go into the report instead of
        /// being played here.
        /// </summary>
        public void NetworkIdentity(uint body, uint token, uint sequence)
        {
            _networkBody = body;
            _networkToken = token;
            _networkSequence = sequence;
        }

        /// <summary>
        /// A bolt fades out over 0.14 s, a line tracer over 0.05 s.
        /// </summary>
        float FadeTime => _shot.look != null ? 0.14f : 0.05f;

        public bool Flying => _flying;
        public TracerNote Note => _note;

        /// <summary>
        /// Vertical speed is shown as screen-up movement, so this is the direction the shot appears
        /// to travel.
        /// </summary>
        Vector2 ScreenVelocity => _groundVelocity + Vector2.up * _heightVelocity;
        Vector2 Drawn => new(_ground.x, _ground.y + _height);

        /// <summary>
        /// Authoritative shot from a muzzle and barrel direction, aimed by AimAt when there is a
        /// shooter; returns null on clients.
        /// </summary>
        public static Bullet Fire(Vector2 muzzle, Vector2 barrel, Player.Character shooter, Shot shot)
        {
            if (Net.Authority.IsClient)
            {
                return null;
            }
            GameObject b = new GameObject("Bullet");
            Bullet s = b.AddComponent<Bullet>();
            s.Launch(muzzle, barrel, shooter, shot);
            return s;
        }

        /// <summary>
        /// Cosmetic shot that can run on any machine. It stops visually at bodies and shields and
        /// records the stop in its TracerNote.
        /// </summary>
        public static Bullet Predicted(Vector2 muzzle, Vector2 barrel, Player.Character shooter, Shot shot)
        {
            GameObject b = new GameObject("Bullet shown");
            Bullet s = b.AddComponent<Bullet>();
            s._cosmetic = true;
            s._meetsBodies = true;
            s._note = new TracerNote();
            s.Launch(muzzle, barrel, shooter, shot);
            return s;
        }

        /// <summary>
        /// Authoritative shot rebuilt from a received flight. Negative lag is clamped to 0, AimAt
        /// is skipped, and ground, height and velocities are taken as sent.
        /// </summary>
        public static Bullet Launched(GunFlight flight, Player.Character shooter, Shot shot, double viewLag)
        {
            if (Net.Authority.IsClient)
            {
                return null;
            }
            GameObject b = new GameObject("Bullet");
            Bullet s = b.AddComponent<Bullet>();
            s._viewLag = System.Math.Max(0d, viewLag);
            s.Launch(flight.Ground + Vector2.up * flight.Height, flight.Velocity, shooter, shot, flight);
            return s;
        }

        /// <summary>
        /// Cosmetic shot that does not meet bodies. Ground is recomputed so the drawn point starts
        /// exactly at the muzzle while the flight's height and velocities are kept.
        /// </summary>
        public static Bullet Replay(Vector2 muzzle, GunFlight flight, Player.Character shooter, Shot shot)
        {
            GameObject b = new GameObject("Bullet shown");
            Bullet s = b.AddComponent<Bullet>();
            s._cosmetic = true;
            flight.Ground = muzzle - Vector2.up * flight.Height;
            s.Launch(muzzle, flight.Velocity, shooter, shot, flight);
            return s;
        }

        /// <summary>
        /// Keeps the current height and moves the ground point so the drawn point lands on point.
        /// Setting the transform after Stop overrides the ground position Stop gives authoritative
        /// bullets.
        /// </summary>
        public void StopAt(Vector2 point)
        {
            _ground = point - Vector2.up * _height;
            Stop();
            transform.position = point;
            UpdateTracer();
        }

        /// <summary>
        /// If the point is level with or behind the drawn point along the direction of travel, the
        /// bullet stops there now; otherwise Arrived stops it once it gets there. Example: drawn at
        /// (0,0) moving right with point (-1,0) gives a dot below 0, so it stops at once.
        /// </summary>
        public void StopWhenAt(Vector2 point, System.Action arrive)
        {
            if (!_flying)
            {
                arrive?.Invoke();
                return;
            }
            _arrive = arrive;
            // The callback stays stored in both branches and is run by Stop.
            if (Vector2.Dot(point - Drawn, ScreenVelocity) <= 0f)
            {
                StopAt(point);
            }
            else
            {
                _arriving = true;
                _arrivePoint = point;
            }
        }

        /// <summary>
        /// Advances an authoritative bullet by seconds of flight in slices no longer than one tick,
        /// judging each slice at the tick it would have happened. Example: TickHz 60 and 0.05 s
        /// gives three slices of 1/60 s, judged at fromTick, fromTick+1 and fromTick+2, each minus
        /// _viewLag.
        /// </summary>
        public void CatchUp(float seconds, double fromTick)
        {
            if (_cosmetic)
            {
                return;
            }
            // Treated as at least 1 Hz so the slice length stays finite.
            float hz = Mathf.Max(1f, (float)Net.Replication.ReplicationRuntime.TickHz);
            float sent = 0f;
            while (_flying && seconds - sent > 0.0005f)
            {
                float dt = Mathf.Min(seconds - sent, 1f / hz);
                _judgeAt = fromTick + sent * hz - _viewLag;
                FlySteps(dt);
                sent += dt;
                _life -= dt;
                // Same end rules as Update: lifetime spent, or ground speed below 2 m/s (squared
                // speed below 4).
                if (_flying && (_life <= 0f || _groundVelocity.sqrMagnitude < 4f))
                {
                    Stop();
                }
            }
            // A caught-up bullet gets its flyby check here, since Launch skips it for remote
            // flights.
            Listen(0.02f);
        }

        /// <summary>
        /// Asks GunSounds.Flyby to place a crack. It keeps asking while Flyby returns true and
        /// stops asking for this flight once it returns false. A bolt whose weapon has no flyby
        /// clips never asks.
        /// </summary>
        void Listen(float ahead)
        {
            if (!_flying || _flybyHeard)
            {
                return;
            }
            AudioClip[] heard = _shot.own != null ? _shot.own.flyby : null;
            if (_shot.look != null && (heard == null || heard.Length == 0))
            {
                _flybyHeard = true;
                return;
            }
            // When a crack source comes back, its clip and pass time are kept so Stop can tell
            // whether the crack is still ahead.
            bool planted = GunSounds.Flyby(_ground, _groundVelocity, _shooter, ahead, out AudioSource crack, out double passes, heard);
            _flybyHeard = !planted;
            if (crack == null)
            {
                return;
            }
            _crack = crack;
            _crackClip = crack.clip;
            _crackPasses = passes;
        }

        /// <summary>
        /// Splits the muzzle into floor point and height. Height is shot.height when positive,
        /// otherwise the muzzle's height above the shooter's GroundY, or 0 with no shooter.
        /// Example: muzzle y 3.2 and GroundY 2.0 give height 1.2 and a ground point at y 2.0.
        /// </summary>
        void Launch(Vector2 muzzle, Vector2 barrel, Player.Character shooter, Shot shot, GunFlight? remote = null)
        {
            _shot = shot;
            _shooter = shooter;
            _clock = Time.timeAsDouble;
            float floor = shooter != null ? shooter.GroundY : muzzle.y;
            _height = shot.height > 0f ? shot.height : Mathf.Max(0f, muzzle.y - floor);
            _ground = new Vector2(muzzle.x, muzzle.y - _height);
            _start = muzzle;
            // A barrel that is nearly zero falls back to firing right.
            Vector2 dir = barrel.sqrMagnitude > 0.0001f ? barrel.normalized : Vector2.right;
            float speed = Mathf.Max(1f, shot.speed);
            _heightVelocity = 0f;
            // Only fresh local shots are aimed; a remote flight already carries its aimed
            // velocities.
            if (shooter != null && !remote.HasValue)
            {
                AimAt(shooter, muzzle, speed, ref dir);
            }
            _groundVelocity = dir * speed;
            // A remote flight overwrites the computed state, so the muzzle is used only for
            // _start.
            if (remote.HasValue)
            {
                _ground = remote.Value.Ground;
                _height = remote.Value.Height;
                _groundVelocity = remote.Value.Velocity;
                _heightVelocity = remote.Value.Vertical;
            }
            _life = shot.lifetime;
            _woodLeft = shot.woodDepth;
            _flying = true;
            transform.position = new Vector3(_ground.x, _ground.y, 0f);

            // Authoritative bullets carry a kinematic body with simulation off, a tiny box kept
            // disabled and a WeaponDamage; hits are found by the linecasts in StrikeAlong and
            // applied through _damage.Strike.
            if (!_cosmetic)
            {
                _body = gameObject.AddComponent<Rigidbody2D>();
                _body.bodyType = RigidbodyType2D.Kinematic;
                _body.simulated = false;
                _body.linearVelocity = _groundVelocity;

                _box = gameObject.AddComponent<BoxCollider2D>();
                _box.size = Vector2.one * 0.02f;

                _damage = gameObject.AddComponent<Player.WeaponDamage>();
                _damage.damage = shot.damage;
                _damage.poiseDamage = shot.poise;
                _damage.woundFromWeapon = false;
                _damage.wound = Player.WoundKind.Arrow;
                _damage.marksWalls = false;
                _damage.bounceOffSolids = false;
                _damage.spillsGuts = 0f;
                _damage.burstsHeads = 0f;
                _damage.PastGuards = shot.pastGuards;
                // The throw begun here is ended by Stop or Ricochet, and begun again for the new
                // holder by BattedBack.
                _damage.BeginThrow(shooter, 1f);
                // Sounds chosen by WeaponDamage go through HitSound, so networked bullets record
                // them instead of playing them.
                _damage.OwnHitSound = HitSound;
                _box.enabled = false;
            }

            // Flyby is checked at launch for cosmetic and locally fired shots only.
            if (_cosmetic || !remote.HasValue)
            {
                Listen(0.02f);
            }
            // Headless runs get no tracer; UpdateTracer then finds nothing to draw.
            if (!Core.Headless.Active)
            {
                MakeTracer();
            }
            UpdateTracer();
        }

        /// <summary>
        /// Debris is shown for line-tracer shots and for looks that ask for it.
        /// </summary>
        void Bits(Core.Enums.HitMaterial material, Vector2 point, Vector2 away, float force, float height)
        {
            if (_shot.look == null || _shot.look.debris)
            {
                Player.ImpactEffects.Hit(material, point, away, force, height);
            }
        }

        /// <summary>
        /// The weapon's own impact sound is tried first; the generic sound by material plays only
        /// if that returns false.
        /// </summary>
        bool Impact(Vector2 at, Core.Enums.HitMaterial material)
        {
            return Player.WeaponSounds.Impact(_shot.own, at) || GunSounds.Impact(at, material);
        }

        bool ImpactGround(Vector2 at)
        {
            return Player.WeaponSounds.Impact(_shot.own, at) || GunSounds.ImpactGround(at);
        }

        /// <summary>
        /// 255 means no sound in the report; any other value is sent by Tell and reset to 255
        /// afterwards.
        /// </summary>
        byte _impactSound = 255;

        /// <summary>
        /// Local bullets play the sound now. Networked ones record the material when GunSounds says
        /// it was heard, so the report carries it.
        /// </summary>
        bool HitSound(Core.Enums.HitMaterial material)
        {
            if (_networkBody == 0)
            {
                return Impact(_ground, material);
            }
            if (!GunSounds.Heard(_ground, material))
            {
                return false;
            }
            _impactSound = (byte)material;
            return true;
        }

        /// <summary>
        /// Turns the shot so its floor track heads for the floor point under the aim, and sets a
        /// vertical speed that brings the height to the aim's height above that floor on arrival.
        /// The floor point comes from the target's GroundY, then AimGroundY, or else the muzzle's
        /// lift above standing height.
        /// </summary>
        void AimAt(Player.Character shooter, Vector2 muzzle, float speed, ref Vector2 direction)
        {
            Vector2 point = shooter.AimPoint;
            Vector2 aimed;
            float gap;
            if (shooter.AimTarget != null)
            {
                aimed = new Vector2(shooter.AimTarget.transform.position.x, shooter.AimTarget.GroundY);
                gap = Mathf.Max(0f, point.y - aimed.y);
            }
            else if (shooter.AimGroundY.HasValue)
            {
                aimed = new Vector2(point.x, shooter.AimGroundY.Value);
                gap = Mathf.Max(0f, point.y - aimed.y);
            }
            else
            {
                float lift = Mathf.Max(0f, _height - shooter.standingHeight);
                aimed = point - Vector2.up * lift;
                gap = lift;
            }
            Vector2 planned = aimed - _ground;
            Vector2 needed = point - muzzle;
            // No correction when the planned track is under 0.2 m, the aim is under 0.3 m from the
            // muzzle, or the aim lies behind the barrel.
            if (planned.sqrMagnitude < 0.04f || needed.sqrMagnitude < 0.09f || Vector2.Dot(needed, direction) <= 0f)
            {
                return;
            }
            // The signed angle from the straight line to the aim over to the barrel is applied to
            // the planned track, so any barrel offset is kept.
            direction = Quaternion.Euler(0f, 0f, Vector2.SignedAngle(needed, direction)) * (Vector3)planned.normalized;
            // Flight time is at least 0.02 s, which keeps the division below bounded.
            float flight = Mathf.Max(0.02f, planned.magnitude / speed);
            // Solves gap = height + v·t − ½·g·t² for v, clamped to ±35% of speed. Example: height
            // 1.2, gap 1.0, 10 m at speed 50 gives t 0.2; with gravity 10, v = −0.2/0.2 +
            // 0.5·10·0.2 = 0.
            _heightVelocity = Mathf.Clamp((gap - _height) / flight + 0.5f * _shot.gravity * flight,
                -speed * 0.35f, speed * 0.35f);
        }

        /// <summary>
        /// Shots with a look get the sprite bolt; all others get a two-point line from tail colour
        /// to head colour, sorted above the bolt halo order.
        /// </summary>
        void MakeTracer()
        {
            if (_shot.look != null)
            {
                MakeBolt(_shot.look);
                return;
            }
            // Created once, hidden and kept across scene loads; every line tracer shares it.
            if (_tracerMaterial == null)
            {
                _tracerMaterial = new Material(Shader.Find("Sprites/Default")) { hideFlags = HideFlags.HideAndDontSave };
            }
            _tracer = gameObject.AddComponent<LineRenderer>();
            _tracer.sharedMaterial = _tracerMaterial;
            _tracer.useWorldSpace = true;
            _tracer.positionCount = 2;
            _tracer.numCapVertices = 0;
            _tracer.widthMultiplier = _shot.tracerWidth;
            _tracer.startColor = _shot.tracerTail;
            _tracer.endColor = _shot.tracerHead;
            _tracer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _tracer.receiveShadows = false;
            _tracer.sortingLayerName = "Default";
            _tracer.sortingOrder = 32000;
        }

        /// <summary>
        /// Runs for both kinds of bullet: flying ones move and may stop, stopped ones fade and then
        /// destroy themselves.
        /// </summary>
        void Update()
        {
            double now = Time.timeAsDouble;
            // A hitch moves the bullet by at most 50 ms of flight in one frame.
            float dt = Mathf.Min((float)(now - _clock), 0.05f);
            _clock = now;
            // A zero step only redraws, so nothing is judged twice at the same time.
            if (dt <= 0f)
            {
                UpdateTracer();
                return;
            }
            if (_flying)
            {
                // Hits in this frame are judged at the current server tick minus the shooter's
                // lag.
                _judgeAt = Net.Replication.ReplicationRuntime.ServerTickNow - _viewLag;
                FlySteps(dt);
                _life -= dt;
                if (_flying && (_life <= 0f || _groundVelocity.sqrMagnitude < 4f))
                {
                    Stop();
                }
                Listen(dt);
            }
            else
            {
                // Only reached after Stop has set _fade to FadeTime.
                _fade -= dt;
                if (_fade <= 0f)
                {
                    Destroy(gameObject);
                    return;
                }
            }
            UpdateTracer();
        }

        // Moins d'1,5 m parcouru à la fois, plusieurs fois par image s'il le faut
        void FlySteps(float dt)
        {
            {
                // Splits the step so no sub-step moves more than 1.5 m. Example: 300 m/s over 0.02
                // s is 6 m, so 4 sub-steps of 0.005 s. The loop ends early once a sub-step stops
                // the bullet.
                int steps = Mathf.Max(1, Mathf.CeilToInt(ScreenVelocity.magnitude * dt / 1.5f));
                for (int i = 0; i < steps && _flying; i++)
                {
                    Fly(dt / steps);
                }
            }
        }

        /// <summary>
        /// Each obstacle is found as a fraction of this sub-step's segment, and values above 1 mean
        /// not reached; the smallest fraction decides what happens.
        /// </summary>
        void Fly(float dt)
        {
            Vector2 nextGround = _ground + _groundVelocity * dt;
            float nextHeight = _height + _heightVelocity * dt;
            // Linear crossing of zero height. Example: height 0.3 going to −0.1 gives 0.3/0.4 =
            // 0.75; a bullet already at or below 0 hits at 0.
            float groundAt = nextHeight <= 0f
                ? (_height > 0f ? _height / (_height - nextHeight) : 0f)       // le sol, si on s'y enfonce
                : 2f;                                                           // jamais

            Wood wood = default;
            // Walls skips wood it can still drill, so wallAt is the first solid it cannot pass.
            float wallAt = Walls(nextGround, nextHeight, groundAt, out WorldLight.HeightVolume volume, ref wood);
            float until = Mathf.Min(groundAt, wallAt);

            // A tank nearer than ground or wall takes over; volume is cleared so the material
            // becomes metal.
            float tankShipAt = World.Tank.HitAlong(_ground, _height, nextGround, nextHeight, _shooter, out World.Tank hitTank);
            if (tankShipAt < until)
            {
                until = tankShipAt;
                volume = null;
            }
            else
            {
                hitTank = null;
            }

            // An energy field anywhere before the ground, wall or tank ends the step before bodies
            // are looked at.
            Player.EnergyShield field = Player.EnergyShield.Along(_ground, _height,
                nextGround, nextHeight, out float fieldAt, out Vector2 fieldPoint);
            if (field != null && fieldAt < until)
            {
                // StopAt keeps this height, so the drawn stop point is exactly fieldPoint.
                _height = Mathf.Lerp(_height, nextHeight, fieldAt);
                // Shown shots only play a hit, with strength 0.35 + damage/60 capped at 1 (damage
                // 30 gives 0.85); authoritative shots put their damage into the field.
                if (_cosmetic)
                {
                    field.Hit(fieldPoint, Mathf.Clamp01(0.35f + _shot.damage / 60f));
                }
                else
                {
                    field.Absorb(fieldPoint, _shot.damage);
                }
                StopAt(fieldPoint);
                return;
            }

            // Cosmetic bullets share the obstacle search above but never deal damage.
            if (_cosmetic)
            {
                FlyShown(nextGround, nextHeight, until, volume, dt, wood);
                return;
            }

            Vector2 fromGround = _ground;
            float fromHeight = _height;
            // True means a strike stopped, ricocheted or batted the bullet, so wall handling for
            // this step is skipped.
            if (StrikeAlong(nextGround, nextHeight, until))
            {
                return;
            }
            // Wood events count only up to the reached point, capped at the step's end.
            Drilled(fromGround, fromHeight, nextGround, nextHeight, Mathf.Min(until, 1f), wood);

            // Something solid was reached within this step: the bullet is placed there and stops.
            // Material is the volume's, metal for a tank, or stone for the ground.
            if (until <= 1f)
            {
                _ground = Vector2.Lerp(fromGround, nextGround, until);
                _height = Mathf.Lerp(fromHeight, nextHeight, until);
                Core.Enums.HitMaterial struck = volume != null
                    ? volume.material
                    : hitTank != null ? Core.Enums.HitMaterial.Metal : Core.Enums.HitMaterial.Stone;
                Bits(struck, Drawn, -ScreenVelocity.normalized, volume != null || hitTank != null ? 0.5f : 0.25f, _height);
                // Tanks get their own hit and a noise, and no impact is recorded for the report.
                if (hitTank != null)
                {
                    hitTank.Struck(Drawn);
                    Player.Noise.Make(_ground, 5f, Player.NoiseKind.Impact, _shooter);
                    Stop();
                    return;
                }
                // Networked bullets record the impact for Tell, and a wall's sound only when
                // heard; local bullets play the sounds themselves.
                if (_networkBody != 0)
                {
                    Told(volume != null ? ImpactKind.Wall : ImpactKind.Ground, struck);
                    if (volume == null)
                    {
                        GunSounds.HeardGround(_ground);
                    }
                    else if (GunSounds.Heard(_ground, struck))
                    {
                        _impactSound = (byte)struck;
                    }
                }
                else if (volume != null)
                {
                    Impact(_ground, struck);
                }
                else
                {
                    ImpactGround(_ground);
                }
                Player.Noise.Make(_ground, 5f, Player.NoiseKind.Impact, _shooter);
                Stop();
                return;
            }

            // Free flight: it moves first, then gravity lowers vertical speed and drag scales
            // ground speed by 1/(1+drag·dt). Example: drag 0.5 over 0.01 s multiplies it by
            // 1/1.005; vertical speed gets no drag.
            _ground = nextGround;
            _height = nextHeight;
            _heightVelocity -= _shot.gravity * dt;
            _groundVelocity *= 1f / (1f + _shot.drag * dt);
            transform.position = new Vector3(_ground.x, _ground.y, 0f);
            // The body is not simulated; its velocity only mirrors the flight.
            _body.linearVelocity = _groundVelocity;
        }

        // Tir montré : même route que le vrai, sans dégât
        void FlyShown(Vector2 nextGround, float nextHeight, float blockedAt, WorldLight.HeightVolume wall, float dt, Wood wood)
        {
            // Only Predicted shots meet bodies here. Passing through follows the shot's through
            // and pastGuards rules but does not weaken the shot.
            Vector2 from = Drawn;
            float until = Mathf.Min(blockedAt, 1f);
            // Each body met is added to _gone so the next search skips it. The loop ends when
            // nothing is left before until or when the shot stops.
            while (_meetsBodies && MeetsBody(nextGround, nextHeight, until, out float first, out Vector2 point,
                out ImpactKind kind, out Core.Enums.HitMaterial material, out Object met))
            {
                Vector2 metGround = Vector2.Lerp(_ground, nextGround, first);
                GunSounds.Heard(metGround, material);
                // Shields are passed only with pastGuards and do not count toward through; bodies
                // count.
                if (kind == ImpactKind.Shield
                    ? _shot.pastGuards
                    : _passed < _shot.through)
                {
                    if (kind != ImpactKind.Shield)
                    {
                        _passed++;
                    }
                    _gone.Add(met);
                    continue;
                }
                // Stops at the body's contact point and records it in the note.
                _ground = metGround;
                _height = Mathf.Lerp(_height, nextHeight, first);
                Noted(kind, material, point);
                Stop();
                transform.position = Drawn;
                return;
            }
            // Splinters for wood on the part of the step actually flown.
            Drilled(_ground, _height, nextGround, nextHeight, until, wood);

            // Blocked within this step: the bullet moves to the block, and an armed arrival point
            // on the way takes over the stop.
            if (blockedAt <= 1f)
            {
                _ground = Vector2.Lerp(_ground, nextGround, blockedAt);
                _height = Mathf.Lerp(_height, nextHeight, blockedAt);
                if (Arrived(from))
                {
                    return;
                }
                // Debris, sound and the note appear only for Predicted shots; Replay shots just
                // stop.
                if (_note != null)
                {
                    Core.Enums.HitMaterial struck = wall != null ? wall.material : Core.Enums.HitMaterial.Stone;
                    Bits(struck, Drawn, -ScreenVelocity.normalized, wall != null ? 0.5f : 0.25f, _height);
                    if (wall != null)
                    {
                        GunSounds.Heard(_ground, struck);
                    }
                    else
                    {
                        GunSounds.HeardGround(_ground);
                    }
                    Noted(wall != null ? ImpactKind.Wall : ImpactKind.Ground, struck, Drawn);
                }
                Stop();
                transform.position = Drawn;
                return;
            }

            // Same free-flight update as Fly, with the transform at the drawn point instead of the
            // ground point.
            _ground = nextGround;
            _height = nextHeight;
            _heightVelocity -= _shot.gravity * dt;
            _groundVelocity *= 1f / (1f + _shot.drag * dt);
            transform.position = Drawn;
            // Catches an arrival point crossed during free flight.
            Arrived(from);
        }

        /// <summary>
        /// Stops once the arrival point is no longer ahead of the last movement. Example: moving
        /// from (0,0) to (1,0) with the point at (0.5,0) gives (−0.5,0)·(1,0) &lt; 0, so the bullet
        /// stops at (0.5,0).
        /// </summary>
        bool Arrived(Vector2 from)
        {
            if (!_arriving)
            {
                return false;
            }
            Vector2 to = Drawn;
            if (Vector2.Dot(_arrivePoint - to, to - from) > 0f)
            {
                return false;
            }
            _arriving = false;
            StopAt(_arrivePoint);
            return true;
        }

        /// <summary>
        /// No-op for shots without a note, which is every shot except Predicted ones.
        /// </summary>
        void Noted(ImpactKind kind, Core.Enums.HitMaterial material, Vector2 point)
        {
            if (_note != null)
            {
                _note.Stopped = true;
                _note.Kind = kind;
                _note.Material = material;
                _note.Point = point;
            }
        }

        /// <summary>
        /// Cosmetic counterpart of StrikeAlong that finds the earliest hurtbox or shield within
        /// until. It skips the shooter's own parts, ownerless shields, bodies the game mode says
        /// cannot be harmed, anything already in _gone, misses in floor depth, and contacts within
        /// 0.08 m of the start.
        /// </summary>
        bool MeetsBody(Vector2 nextGround, float nextHeight, float until, out float first, out Vector2 point,
            out ImpactKind kind, out Core.Enums.HitMaterial material, out Object met)
        {
            first = 2f;                                 // rien touché
            point = default;
            kind = ImpactKind.None;
            material = Core.Enums.HitMaterial.Flesh;
            met = null;
            Vector2 to = new Vector2(nextGround.x, nextGround.y + nextHeight);
            // Cast along the drawn segment, not the floor segment.
            int hits = Physics2D.Linecast(Drawn, to, Player.Hurtbox.Filter, Hits);
            for (int i = 0; i < hits; i++)
            {
                RaycastHit2D hit = Hits[i];
                // Meets never returns a fraction earlier than the hit's own, so once a hit's
                // fraction passes the best found, no later hit can beat it.
                if (hit.fraction > until || hit.fraction > first)
                {
                    break;
                }
                Player.Shield shield = Player.Shield.Of(hit.collider);
                Player.Hurtbox part = shield == null ? Player.Hurtbox.Of(hit.collider) : null;
                if (shield == null && part == null)
                {
                    continue;
                }
                if (Shooters(hit.collider, shield, part))
                {
                    continue;
                }
                Player.Character host = shield != null ? shield.Owner : part.Owner;
                if (shield != null && host == null)
                {
                    continue;
                }
                if (host != null && _shooter != null && !Modes.GameModes.Current.CanHarm(_shooter, host))
                {
                    continue;
                }
                // Identity is the shield, else the host character, else the damagable, else the
                // part, so several parts of one body are judged once.
                Object id = shield != null ? (Object)shield
                    : host != null ? (Object)host
                    : part.Damagable != null ? (Object)part.Damagable : part;
                if (_gone.Contains(id))
                {
                    continue;                            // déjà jugé pour ce tir
                }
                // Bodies are also judged by the floor y of their feet: a shot must pass through a
                // band of floor y around that level, depth plus slack on each side.
                float level = shield != null ? shield.Owner.GroundY : part.GroundY;
                float deep = (shield != null ? shield.depth : part.depth) + DepthSlack;
                if (!Meets(hit.collider, level, deep, nextGround, nextHeight, hit.fraction, until, out float at, out Vector2 where))
                {
                    continue;
                }
                if (Vector2.Distance(where, _start) < 0.08f)
                {
                    continue;                            // le tireur lui-même, juste au départ
                }
                if (at < first)
                {
                    first = at;
                    point = where;
                    met = id;
                    kind = shield != null ? ImpactKind.Shield : ImpactKind.Body;
                    material = shield != null ? shield.material : part.Damagable != null ? part.Damagable.material : Core.Enums.HitMaterial.Flesh;
                }
            }
            return first <= 1f;
        }

        /// <summary>
        /// Rescans while the first solid found is wood, budget remains and the volume is newly
        /// added to _drilled; once added, WallAlong treats it as passable. The loop ends at any
        /// other solid, at no budget, or when the budget runs out inside a drilled volume, which
        /// returns that volume already present.
        /// </summary>
        float Walls(Vector2 nextGround, float nextHeight, float groundAt, out WorldLight.HeightVolume wall, ref Wood wood)
        {
            // Ground contact caps the scan, and values above 1 are cut to the step.
            float until = Mathf.Min(groundAt, 1f);
            wood.entered = -1f;
            float wallAt = WallAlong(nextGround, nextHeight, until, out wall, ref wood);
            // Each pass rescans from the step's start, so wood.drilled and wood.left reflect the
            // last pass only.
            for (;
                wall != null && wallAt <= until && _woodLeft > 0f && wall.material == Core.Enums.HitMaterial.Wood && _drilled.Add(wall);
                wallAt = WallAlong(nextGround, nextHeight, until, out wall, ref wood))
            {
                // Keeps the first wood entry of the step across rescans.
                if (wood.entered < 0f)
                {
                    wood.entered = wallAt;
                }
            }
            return wallAt;
        }

        /// <summary>
        /// Samples the segment in 3D (floor x, floor y and height) about every 0.1 m. Example: a
        /// 1.5 m span gives 15 samples at 1/15, 2/15 and so on. Returns the first sample inside a
        /// solid it cannot pass, or 2 with no wall.
        /// </summary>
        float WallAlong(Vector2 nextGround, float nextHeight, float until, out WorldLight.HeightVolume wall, ref Wood wood)
        {
            float span = new Vector3(nextGround.x - _ground.x, nextGround.y - _ground.y, nextHeight - _height).magnitude;
            int steps = Mathf.Max(1, Mathf.CeilToInt(span / SampleStep));
            float step = span / steps;
            wood.drilled = 0f;
            wood.left = -1f;
            // Starts already inside drilled wood when the step begins within a volume in _drilled.
            bool through = _drilled.Count > 0 && Drilling(WorldLight.HeightVolume.SolidAtAny(_ground, _height));
            for (int i = 1; i <= steps; i++)
            {
                float at = (float)i / steps;
                if (at > until)
                {
                    break;
                }
                wall = WorldLight.HeightVolume.SolidAtAny(Vector2.Lerp(_ground, nextGround, at), Mathf.Lerp(_height, nextHeight, at));
                // Inside drilled wood each sample spends one step of budget; running out stops the
                // bullet at that sample.
                if (Drilling(wall))
                {
                    through = true;
                    wood.drilled += step;
                    if (wood.drilled > _woodLeft)
                    {
                        return at;
                    }
                    continue;
                }
                // First sample outside after being inside wood marks where the shot came out.
                if (through && wood.left < 0f)
                {
                    wood.left = at;                      // de l'autre côté du bois percé
                }
                through = false;
                if (wall != null)
                {
                    return at;
                }
            }
            // The out value is cleared because the last sample may have been inside drilled wood.
            wall = null;
            return 2f;
        }

        bool Drilling(WorldLight.HeightVolume wall)
        {
            return wall != null && _drilled.Contains(wall);
        }

        /// <summary>
        /// Splinters at entry and exit only if they lie within the reached part of the step; the
        /// metres drilled are always taken from the budget.
        /// </summary>
        void Drilled(Vector2 fromGround, float fromHeight, Vector2 nextGround, float nextHeight, float reached, Wood wood)
        {
            if (wood.entered >= 0f && wood.entered <= reached)
            {
                Splinters(Vector2.Lerp(fromGround, nextGround, wood.entered), Mathf.Lerp(fromHeight, nextHeight, wood.entered), false);
            }
            if (wood.left >= 0f && wood.left <= reached)
            {
                Splinters(Vector2.Lerp(fromGround, nextGround, wood.left), Mathf.Lerp(fromHeight, nextHeight, wood.left), true);
            }
            // Can go below 0, which ends drilling on later steps.
            _woodLeft -= wood.drilled;
        }

        /// <summary>
        /// Entry throws bits back against travel with a sound and noise; exit throws bits forward
        /// and is silent.
        /// </summary>
        void Splinters(Vector2 ground, float height, bool coming)
        {
            Vector2 travel = ScreenVelocity.normalized;
            Vector2 point = new Vector2(ground.x, ground.y + height);
            Bits(Core.Enums.HitMaterial.Wood, point, coming ? travel : -travel, coming ? 0.6f : 0.4f, height);
            if (coming)
            {
                return;
            }
            if (_cosmetic)
            {
                GunSounds.Heard(ground, Core.Enums.HitMaterial.Wood);
                return;
            }
            // Networked authoritative bullets play no wood sound here but still make noise.
            if (_networkBody == 0)
            {
                Impact(ground, Core.Enums.HitMaterial.Wood);
            }
            Player.Noise.Make(ground, 5f, Player.NoiseKind.Impact, _shooter);
        }

        /// <summary>
        /// Two passes. Candidates are gathered while bodies are rewound to _judgeAt, then resolved
        /// after the rewind ends, sorted by fraction. heading is each host's current position minus
        /// its rewound one. Example: rewound at (4,0) and now at (4.3,0) shifts the landing and
        /// effects by (0.3,0).
        /// </summary>
        bool StrikeAlong(Vector2 nextGround, float nextHeight, float until)
        {
            Vector2 from = Drawn;
            Vector2 to = new Vector2(nextGround.x, nextGround.y + nextHeight);
            Struck.Clear();
            // The scope is disposed when the gathering loop ends, which returns rewound bodies
            // before damage is applied.
            using (Net.Combat.LagComp.Scope judged = Judged(from, to))
            {
                int count = Physics2D.Linecast(from, to, Player.Hurtbox.Filter, Hits);
                for (int i = 0; i < count; i++)
                {
                    RaycastHit2D hit = Hits[i];
                    if (hit.fraction > until)
                    {
                        break;
                    }
                    Player.Shield shield = Player.Shield.Of(hit.collider);
                    Player.Hurtbox part = shield == null ? Player.Hurtbox.Of(hit.collider) : null;
                    if (shield == null && part == null)
                    {
                        continue;
                    }
                    if (Shooters(hit.collider, shield, part))
                    {
                        continue;
                    }
                    // Ownerless shields and the shooter's own shields and parts are skipped.
                    if (shield != null ? shield.Owner == null || shield.Owner == _shooter : part.Owner == _shooter)
                    {
                        continue;
                    }
                    float level = shield != null ? shield.Owner.GroundY : part.GroundY;
                    float deep = (shield != null ? shield.depth : part.depth) + DepthSlack;
                    if (!Meets(hit.collider, level, deep, nextGround, nextHeight, hit.fraction, until, out float at, out Vector2 where))
                    {
                        continue;
                    }
                    if (Vector2.Distance(where, _start) < 0.08f)
                    {
                        continue;                            // le tireur lui-même, juste au départ
                    }
                    Player.Character host = shield != null ? shield.Owner : part.Owner;
                    Transform head = host != null ? host.transform : null;
                    Struck.Add((at, hit.collider, where, head, head != null ? (Vector2)head.position : Vector2.zero));
                }
            }
            // Candidates are resolved nearest first, so a stopping strike ends the shot before
            // farther ones.
            Struck.Sort((a, b) => a.Item1.CompareTo(b.Item1));
            Vector2 fromGround = _ground;
            float fromHeight = _height;
            foreach ((float at, Collider2D collider, Vector2 point, Transform host, Vector2 builtAt) in Struck)
            {
                // A collider destroyed while an earlier entry was resolved compares equal to null
                // and is skipped.
                if (collider == null)
                {
                    continue;
                }
                Player.Shield shield = Player.Shield.Of(collider);
                Player.Hurtbox part = shield == null ? Player.Hurtbox.Of(collider) : null;
                _ground = Vector2.Lerp(fromGround, nextGround, at);
                _height = Mathf.Lerp(fromHeight, nextHeight, at);
                // No host means no shift.
                Vector2 heading = host != null ? (Vector2)host.position - builtAt : Vector2.zero;
                Vector2 landing = point + heading;
                transform.position = new Vector3(_ground.x + heading.x, _ground.y + heading.y, 0f);
                Player.Character owner = shield != null ? shield.Owner : part != null ? part.Owner : null;
                // Game-mode harm rules are checked here, at resolve time.
                if (owner != null && _shooter != null && !Modes.GameModes.Current.CanHarm(_shooter, owner))
                {
                    continue;
                }
                // Piercing shots damage each shield once, lose strength and go on; shields do not
                // count toward through.
                if (shield != null && _shot.pastGuards)
                {
                    if (_gone.Add(shield))
                    {
                        ThroughShield(shield, landing);
                    }
                    continue;
                }
                // A fallen body takes half damage once per shot and bleeds more weakly, then the
                // shot stops or pierces by through.
                if (part != null && part.Fallen)
                {
                    Object fallen = part.Damagable != null ? (Object)part.Damagable : part;
                    if (_gone.Contains(fallen))
                    {
                        continue;                            // déjà encaissé ce pas ou un précédent
                    }
                    // The sound is cleared first, so a flesh sound that is not heard leaves none
                    // in the report.
                    _impactSound = 255;
                    if (part.Damagable != null)
                    {
                        part.Damagable.HitCorpse(_shot.damage * 0.5f, _groundVelocity.normalized, part, _shooter, false);
                    }
                    if (_networkBody != 0)
                    {
                        if (GunSounds.Heard(_ground, Core.Enums.HitMaterial.Flesh))
                        {
                            _impactSound = 0;
                        }
                    }
                    else
                    {
                        Impact(_ground, Core.Enums.HitMaterial.Flesh);
                    }
                    Wound(part, landing, 0.4f);
                    Told(ImpactKind.Body, part.Damagable != null ? part.Damagable.material : Core.Enums.HitMaterial.Flesh);
                    if (!GoesOn(fallen))
                    {
                        Stop();
                        return true;
                    }
                    continue;
                }
                // PierceNext is read by the damagable during Strike and reset to 0 after, so other
                // damage is unaffected. Example: glance 0.25 means about one strike in four uses
                // pierce 0.
                Damagable.PierceNext = UnityEngine.Random.value < _shot.glance ? 0f : _shot.pierce;
                var outcome = Player.WeaponDamage.Outcome.Missed;
                _impactSound = 255;
                // The outcome is captured through the closure; it stays Missed unless Strike
                // returns something else.
                FirearmNet.Resolve(() => outcome = _damage.Strike(collider, null, 0f));
                Damagable.PierceNext = 0f;
                // Any outcome other than Landed or Guarded falls through to the next candidate.
                switch (outcome)
                {
                    case Player.WeaponDamage.Outcome.Landed:
                        // When the damagable reports that the last blow was stopped, the shot
                        // sparks and is sent off in a random reflected direction.
                        if (part != null && part.Damagable != null && part.Damagable.LastBlowStopped)
                        {
                            Bits(Core.Enums.HitMaterial.Metal, landing, -ScreenVelocity.normalized, 0.7f, _height);
                            Told(ImpactKind.Spark, Core.Enums.HitMaterial.Metal);
                            Ricochet(Vector2.Reflect(_groundVelocity, UnityEngine.Random.insideUnitCircle.normalized));
                            return true;
                        }
                        Wound(part, landing, 0.8f);
                        Told(ImpactKind.Body, part != null && part.Damagable != null ? part.Damagable.material : Core.Enums.HitMaterial.Flesh);
                        Object hitBody = owner != null ? owner : part != null ? (Object)part.Damagable : null;
                        if (!GoesOn(hitBody))
                        {
                            Stop();
                            return true;
                        }
                        break;
                    // Every guarded outcome ends this step: a shield stops the shot, a held
                    // lightsaber bats it back, and any other guard ricochets it 110–250 degrees
                    // around, roughly backwards.
                    case Player.WeaponDamage.Outcome.Guarded:
                        if (shield != null)
                        {
                            Bits(shield.material, landing, -ScreenVelocity.normalized, 0.7f, _height);
                            Told(ImpactKind.Shield, shield.material);
                            Stop();
                        }
                        else
                        {
                            Player.Lightsaber held = Player.Lightsaber.Held(owner);
                            if (held != null)
                            {
                                BattedBack(owner, held, landing);
                            }
                            else
                            {
                                Bits(Core.Enums.HitMaterial.Metal, landing, -ScreenVelocity.normalized, 1f, _height);
                                Told(ImpactKind.Guard, Core.Enums.HitMaterial.Metal);
                                Ricochet((Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(110f, 250f)) * _groundVelocity));
                            }
                        }
                        return true;
                }
                // Undoes the host shift before the next candidate.
                transform.position = new Vector3(_ground.x, _ground.y, 0f);
            }
            return false;
        }

        /// <summary>
        /// Rewinds only for authoritative, lagged shots where this side decides, and only when a
        /// hurtbox not owned by the shooter lies within a circle covering the segment plus 2.5 m.
        /// </summary>
        Net.Combat.LagComp.Scope Judged(Vector2 from, Vector2 to)
        {
            if (_cosmetic || _viewLag <= 0 || !Net.Authority.Decides)
            {
                return default;
            }
            Vector2 middle = (from + to) * 0.5f;
            float radius = Vector2.Distance(from, to) * 0.5f + NearBodies;
            int found = Physics2D.OverlapCircle(middle, radius, Player.Hurtbox.Filter, Near);
            for (int i = 0; i < found; i++)
            {
                if (Near[i] != null && (_shooter == null || !_shooter.Owns(Near[i].transform)))
                {
                    return Net.Combat.LagComp.Rewind(_judgeAt, _shooter, from, to, NearBodies);
                }
            }
            return default;
        }

        /// <summary>
        /// Finds the first point in the fraction window where the drawn position is inside the
        /// collider while the floor y is within deep of level. Example: floor y going from 0 to 1
        /// with level 0.5 and deep 0.2 gives the window 0.3 to 0.7.
        /// </summary>
        bool Meets(Collider2D collider, float level, float deep, Vector2 nextGround, float nextHeight,
            float entered, float until, out float at, out Vector2 point)
        {
            at = 0f;
            point = default;

            float vertical = nextGround.y - _ground.y;
            float from, to;
            // A flat floor track is either inside the band for the whole step or never.
            if (Mathf.Abs(vertical) < 0.0001f)
            {
                if (Mathf.Abs(_ground.y - level) > deep)
                {
                    return false;
                }
                from = 0f;
                to = 1f;
            }
            else
            {
                float enter = (level - deep - _ground.y) / vertical;
                float exit = (level + deep - _ground.y) / vertical;
                from = Mathf.Min(enter, exit);
                to = Mathf.Max(enter, exit);
            }
            // Clipped to begin no earlier than the linecast contact and end no later than until.
            from = Mathf.Max(from, entered);
            to = Mathf.Min(to, until);
            if (from > to)
            {
                return false;
            }
            // Samples are about 0.04 m apart, between 1 and 32 intervals, and both window ends are
            // tested.
            int steps = Mathf.Clamp(Mathf.CeilToInt((new Vector2(nextGround.x, nextGround.y + nextHeight) - Drawn).magnitude * (to - from) / 0.04f), 1, 32);
            for (int i = 0; i <= steps; i++)
            {
                float lerp = Mathf.Lerp(from, to, (float)i / steps);
                Vector2 sample = new Vector2(
                    Mathf.Lerp(_ground.x, nextGround.x, lerp),
                    Mathf.Lerp(_ground.y, nextGround.y, lerp) + Mathf.Lerp(_height, nextHeight, lerp));
                if (collider.OverlapPoint(sample))
                {
                    at = lerp;
                    point = sample;
                    return true;
                }
            }
            return false;
        }

        // Le tireur ne se paie pas son propre tir
        bool Shooters(Collider2D collider, Player.Shield shield, Player.Hurtbox part)
        {
            // Covers colliders under the shooter's transform and shields, parts or damagables
            // owned by the shooter.
            if (_shooter == null)
            {
                return false;
            }
            if (_shooter.Owns(collider.transform))
            {
                return true;
            }
            return (shield != null && shield.Owner == _shooter)
                || (part != null && (part.Owner == _shooter || (part.Damagable != null && part.Damagable.Owner == _shooter)));
        }

        /// <summary>
        /// Only flesh damagables bleed; blood leaves at 4 m/s along the travel.
        /// </summary>
        void Wound(Player.Hurtbox part, Vector2 point, float force)
        {
            if (part == null || part.Damagable == null
                || part.Damagable.material != Core.Enums.HitMaterial.Flesh)
            {
                return;
            }
            Vector2 away = _groundVelocity.normalized;
            Player.Blood.Cut(part, point, away * 4f, force);
            Bits(Core.Enums.HitMaterial.Flesh, point, away, force, _height);
        }

        /// <summary>
        /// A later call replaces an earlier pending impact.
        /// </summary>
        void Told(ImpactKind kind, Core.Enums.HitMaterial material)
        {
            _impactKind = kind;
            _impactMaterial = material;
        }

        /// <summary>
        /// Sends the pending impact with the current drawn point, height and screen travel, then
        /// clears it, so a second call sends nothing. Stop, Ricochet and BattedBack call it.
        /// </summary>
        void Tell()
        {
            if (_impactKind != ImpactKind.None)
            {
                FirearmNet.Impact(_networkBody, new GunImpact
                {
                    Token = _networkToken,
                    Sequence = _networkSequence,
                    Point = Drawn,
                    Height = _height,
                    Kind = _impactKind,
                    Material = (byte)_impactMaterial,
                    Sound = _impactSound,
                    Travel = ScreenVelocity
                });
            }
            _impactKind = ImpactKind.None;
            _impactSound = 255;
        }

        /// <summary>
        /// Returns false once through bodies have been passed, leaving the caller to stop with its
        /// report pending. Otherwise it counts the body, marks it passed, weakens the shot and
        /// drops the pending report, so pierced bodies are not reported. Example: through 2 passes
        /// two bodies and stops at the third.
        /// </summary>
        bool GoesOn(Object body)
        {
            if (_passed >= _shot.through)
            {
                return false;
            }
            _passed++;
            if (body != null)
            {
                _gone.Add(body);
            }
            Weaken();
            _impactKind = ImpactKind.None;
            _impactSound = 255;
            transform.position = new Vector3(_ground.x, _ground.y, 0f);
            return true;
        }

        /// <summary>
        /// Each pass scales damage and poise by keeps. Example: keeps 0.7 takes 40 damage to 28,
        /// then 19.6.
        /// </summary>
        void Weaken()
        {
            _damage.damage *= _shot.keeps;
            _damage.poiseDamage *= _shot.keeps;
        }

        /// <summary>
        /// The shield takes half of the current damage, debris sprays both ways, and the shot goes
        /// on weaker.
        /// </summary>
        void ThroughShield(Player.Shield shield, Vector2 point)
        {
            Vector2 travel = ScreenVelocity.normalized;
            Bits(shield.material, point, -travel, 0.7f, _height);
            Bits(shield.material, point, travel, 0.5f, _height);
            if (_networkBody == 0)
            {
                Impact(_ground, shield.material);
            }
            shield.Take(_damage.damage * 0.5f, point, travel, Player.WoundKind.Arrow, _shooter, null, -1);
            Weaken();
            transform.position = new Vector3(_ground.x, _ground.y, 0f);
        }

        /// <summary>
        /// The deflection is reported at once, then the shot becomes the holder's: same speed, a
        /// direction from BatAway (aimed like a fresh shot when asked), lag and passed bodies
        /// reset, and at least 60% of lifetime left. The flight continues.
        /// </summary>
        void BattedBack(Player.Character holder, Player.Lightsaber saber, Vector2 point)
        {
            Bits(Core.Enums.HitMaterial.Metal, point, -ScreenVelocity.normalized, 1f, _height);
            Player.Lightsaber.Deflected(saber, point);
            Told(ImpactKind.Guard, Core.Enums.HitMaterial.Metal);
            transform.position = new Vector3(_ground.x, _ground.y, 0f);
            // Sent before _shooter changes, and the position is set first so the report uses it.
            Tell();
            float speed = _groundVelocity.magnitude;
            Vector2 from = Drawn;
            Vector2 direction = Player.Lightsaber.BatAway(holder, from, -_groundVelocity, out bool aimed);
            _heightVelocity = 0f;
            if (aimed)
            {
                AimAt(holder, from, speed, ref direction);
            }
            _groundVelocity = direction * speed;
            // The holder now counts as shooter, so their own parts are skipped and the first
            // shooter can be hit.
            _shooter = holder;
            _viewLag = 0;
            _damage.BeginThrow(holder, 1f);
            _box.enabled = false;
            _gone.Clear();
            _start = from;
            _life = Mathf.Max(_life, _shot.lifetime * 0.6f);
            _flybyHeard = false;
        }

        /// <summary>
        /// The impact is reported and damage ends; the shot keeps 35% of its speed with a random
        /// vertical kick and flies no more than 0.12 s longer. _start moves so the tracer regrows
        /// from here.
        /// </summary>
        void Ricochet(Vector2 velocity)
        {
            transform.position = new Vector3(_ground.x, _ground.y, 0f);
            Tell();
            _damage.EndThrow();
            _groundVelocity = velocity * 0.35f;
            _heightVelocity = UnityEngine.Random.Range(-2f, 6f);
            _life = Mathf.Min(_life, 0.12f);
            _start = Drawn;
        }

        /// <summary>
        /// Some parts run only while flying, so calling this again after a stop sends no second
        /// report and shows no second strike effect.
        /// </summary>
        void Stop()
        {
            if (_flying && !_cosmetic)
            {
                Tell();
            }
            // Bolts show their strike effect only when the shot hits something, not when it
            // expires or slows below 2 m/s; heights under 0.08 count as the ground.
            if (_flying && _shot.look != null && !Core.Headless.Active && _life > 0f && _groundVelocity.sqrMagnitude >= 4f)
            {
                ShotStrike.At(_shot.look, Drawn, -ScreenVelocity, _height < 0.08f);
            }
            _flying = false;
            _arriving = false;
            _fade = FadeTime;
            // The crack is cut short only if the stop comes more than 0.02 s before it would have
            // passed and the source still holds the same clip.
            if (_crack != null && _crack.clip == _crackClip && Time.timeAsDouble < _crackPasses - 0.02)
            {
                Audio.AudioManager.FadeOut(_crack, 0.03f);
            }
            _crack = null;
            // Authoritative bullets rest at their ground point; cosmetic callers set the drawn
            // point themselves.
            if (_body != null)
            {
                transform.position = new Vector3(_ground.x, _ground.y, 0f);
            }
            if (_damage != null)
            {
                _damage.EndThrow();
            }
            // The callback is cleared before it runs, so it fires only once even if it leads back
            // into Stop.
            if (_arrive != null)
            {
                System.Action arrive = _arrive;
                _arrive = null;
                arrive();
            }
        }

        /// <summary>
        /// Bolt sprite child at order 32001, a halo child behind it at 32000 when the look glows,
        /// and a point light child when the look has a light radius.
        /// </summary>
        void MakeBolt(ShotLook look)
        {
            SpriteRenderer Part(string name, Sprite shown, int order, Material glowing)
            {
                GameObject holder = new GameObject(name);
                holder.transform.SetParent(transform, false);
                SpriteRenderer drawn = holder.AddComponent<SpriteRenderer>();
                drawn.sprite = shown;
                if (look.glow)
                {
                    drawn.sharedMaterial = glowing;
                    drawn.sortingLayerName = "Effects";
                }
                else
                {
                    drawn.sortingLayerName = "Default";
                }
                drawn.sortingOrder = order;
                return drawn;
            }

            Sprite sprite = look.Sprite;
            // World length of the sprite. Example: 32 px wide at 100 pixels per unit is 0.32 m.
            _boltLength = sprite.rect.width / sprite.pixelsPerUnit;
            _bolt = Part("Shot", sprite, 32001, ShotLook.Unlit);
            if (look.glow)
            {
                _boltHalo = Part("Shot Halo", ShotLook.Halo(), 32000, Player.Lightsaber.GlowMaterial());
                Color halo = look.colour;
                halo.a = HaloAlpha;
                _boltHalo.color = halo;
            }
            if (look.light > 0f)
            {
                GameObject lit = new GameObject("Shot Light");
                lit.transform.SetParent(transform, false);
                _boltLight = lit.AddComponent<UnityEngine.Rendering.Universal.Light2D>();
                _boltLight.lightType = UnityEngine.Rendering.Universal.Light2D.LightType.Point;
                _boltLight.color = look.colour;
                _boltLight.pointLightOuterRadius = look.light;
                _boltLight.pointLightInnerRadius = look.light * 0.1f;
                _boltLight.falloffIntensity = 0.6f;
                _boltLight.shadowsEnabled = false;
                _boltLight.intensity = look.lightStrength;
                _boltStrength = look.lightStrength;
                WorldLight.LightHeight lightHeight = lit.AddComponent<WorldLight.LightHeight>();
                lightHeight.castShadows = false;
                lightHeight.size = 0.15f;
            }
        }

        /// <summary>
        /// The bolt sits at the drawn point, turned to the travel direction.
        /// </summary>
        void UpdateBolt()
        {
            Vector2 head = Drawn;
            Vector2 heading = ScreenVelocity.sqrMagnitude > 0.0001f ? ScreenVelocity.normalized : Vector2.right;
            // Grows with distance from the start up to full length, never below 0.05. Example:
            // 0.16 m flown with a 0.32 m bolt gives half length.
            float grown = _boltLength > 0f ? Mathf.Clamp01(Vector2.Distance(head, _start) / _boltLength) : 1f;
            Quaternion turn = Quaternion.Euler(0f, 0f, Mathf.Atan2(heading.y, heading.x) * Mathf.Rad2Deg);
            // Full alpha while flying, then falling to 0 over the fade.
            float shown = _flying ? 1f : Mathf.Clamp01(_fade / FadeTime);
            _bolt.transform.SetPositionAndRotation(new Vector3(head.x, head.y, 0f), turn);
            _bolt.transform.localScale = new Vector3(Mathf.Max(0.05f, grown), 1f, 1f);
            _bolt.color = new Color(1f, 1f, 1f, shown);
            if (_boltHalo != null)
            {
                // The halo is centred half a grown bolt behind the head and runs 1.5 times its
                // length plus 0.15; its height is 12 times the sprite's height, at least 0.5.
                float length = _boltLength * grown * 1.5f + 0.15f;
                Vector2 middle = head - heading * (_boltLength * grown * 0.5f);
                _boltHalo.transform.SetPositionAndRotation(new Vector3(middle.x, middle.y, 0f), turn);
                _boltHalo.transform.localScale = new Vector3(length,
                    Mathf.Max(0.5f, _bolt.sprite.rect.height / _bolt.sprite.pixelsPerUnit * 12f), 1f);
                Color halo = _boltHalo.color;
                halo.a = HaloAlpha * shown;
                _boltHalo.color = halo;
            }
            if (_boltLight != null)
            {
                Vector2 lit = head - heading * (_boltLength * grown * 0.4f);
                _boltLight.transform.position = new Vector3(lit.x, lit.y, 0f);
                // The light sits 40% of a bolt behind the head; once stopped it jumps to 1.85
                // times strength and dims with the fade.
                _boltLight.intensity = _flying ? _boltStrength : _boltStrength * 1.85f * shown;
            }
        }

        /// <summary>
        /// Line from tail to head along the screen travel, with both colours' alpha scaled by the
        /// fade.
        /// </summary>
        void UpdateTracer()
        {
            if (_bolt != null)
            {
                UpdateBolt();
                return;
            }
            if (_tracer == null)
            {
                return;
            }
            Vector2 head = Drawn;
            Vector2 back = ScreenVelocity.sqrMagnitude > 0.0001f ? -ScreenVelocity.normalized : Vector2.left;
            // Never longer than the distance flown, so the tail does not reach behind the start.
            float length = Mathf.Min(_shot.tracerLength, Vector2.Distance(head, _start));
            Vector2 tail = head + back * length;
            _tracer.SetPosition(0, new Vector3(tail.x, tail.y, 0f));
            _tracer.SetPosition(1, new Vector3(head.x, head.y, 0f));
            float shown = _flying ? 1f : Mathf.Clamp01(_fade / FadeTime);
            Color headColour = _shot.tracerHead;
            headColour.a *= shown;
            Color tailColour = _shot.tracerTail;
            tailColour.a *= shown;
            _tracer.startColor = tailColour;
            _tracer.endColor = headColour;
        }
    }
}
