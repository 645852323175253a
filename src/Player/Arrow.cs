/*
 * Simulates one missile in a top-down world that keeps a position on the ground and a separate
 * height above it, and draws the height by raising the sprite up the screen. Aim works out an
 * ArrowFlight, Loose starts it, and Update then calls Fly each frame, which moves the missile and
 * tests the step against walls (WallAlong) and against shields and bodies (StrikeAlong, through
 * Touches and a lag rewind). A hit on another character may be handed to the network and held,
 * pinned or hidden, until Verdict or a timeout. Every local landing ends in Impact, which rolls a
 * fate and then glances, ricochets, snaps or attaches. Current moves from Carried to Flying, and
 * then to Stuck or Dropped, and Carry can take it back. Show masks the sprite so that only the
 * part outside a surface is drawn.
 */
using System;
using System.Collections.Generic;
using Net;
using Net.Bodies;
using Net.Combat;
using Net.Replication;
using UnityEngine;
using UnityEngine.Rendering;
using WorldLight;

namespace Player
{
    /// <summary>
    /// An arrow. It is aimed and loosed along the ground with a height that arcs, checked against
    /// walls, shields and bodies as it flies, and then sticks, bounces, snaps or drops where it
    /// lands. A stuck one becomes a child of what it hit, and a dropped one can be picked up again.
    /// </summary>
    [RequireComponent(typeof(Rigidbody2D))]
    public class Arrow : MonoBehaviour
    {
        /// <summary>
        /// Picks the DamageMix that Mix returns and so how the damage is split; Mix ignores it on a
        /// blunt one.
        /// </summary>
        [Tooltip("What is on the end of it - what it does to flesh and to armour.")]
        public Point head;

        /// <summary>
        /// Besides the tooltip, this makes SpeedPower count the full three-dimensional speed, and
        /// makes Impact never call Attach: a blunt one glances or ricochets.
        /// </summary>
        [Tooltip("A stone, a lump: never goes in - it thuds against whatever it meets and falls - and it hits as hard as it is coming down as well as across, so one dropped off a wall hurts more the further it fell.")]
        public bool blunt;

        // where it was loosed from, and whether from up on something - a walkway's own fence is shot over
        Vector2 _loosedAt;
        /// <summary>
        /// Set in Loose when the shooter stands more than 0.4 up, and switches WallAlong to the
        /// fence-clearing form of HeightVolume.SolidAtAny.
        /// </summary>
        bool _loosedHigh;
        /// <summary>
        /// The volume found solid under the shooter at loose time, a little below his standing
        /// height; it is passed with LoosedOnClear to every wall test of the flight.
        /// </summary>
        HeightVolume _loosedOn;
        /// <summary>
        /// Handed to SolidAtAny together with _loosedOn, in the same way clearsFenceWithin goes
        /// with _loosedAt.
        /// </summary>
        const float LoosedOnClear = 3f;

        // a body lying down is only hit by an arrow coming in this low
        const float LyingHigh = 0.35f;
        /// <summary>
        /// Aim lowers the aim point by this much on a downed target and plans to arrive at this
        /// height, which is under LyingHigh, so the shot counts as level on a lying body in
        /// Touches.
        /// </summary>
        const float LyingAim = 0.12f;

        /// <summary>
        /// Instantiated at the snap point in Snap and destroyed ten seconds later.
        /// </summary>
        [Tooltip("Spawned where it snaps - splinters, say.")]
        public GameObject snapEffect;
        /// <summary>
        /// Used by Ricochet and Glance. When it is null, SpawnSound and HearHere play from the
        /// named sound set instead.
        /// </summary>
        public UnityEngine.Audio.AudioResource bounceSound;
        /// <summary>
        /// Used only by Snap, with the same fallback to a sound set.
        /// </summary>
        public UnityEngine.Audio.AudioResource snapSound;
        [Tooltip("Heard going past the player's ear. Optional.")]
        public UnityEngine.Audio.AudioResource whizzSound;

        /// <summary>
        /// Set once Heard commits to a whizz, so each flight whizzes at most once; Loose and
        /// TakeOver clear it.
        /// </summary>
        bool _whizzed;
        /// <summary>
        /// Shared by every arrow. It is looked up again when it is null or when
        /// LocalBinding.Changed reports a change against _localSeen.
        /// </summary>
        static PlayerMovement _listener;
        static int _localSeen;

        Rigidbody2D _body;
        /// <summary>
        /// Optional. Every use checks it for null, and without it StrikeAlong skips bodies and
        /// StickInShield uses a flat 10 harm.
        /// </summary>
        WeaponDamage _damage;
        Character _shooter;
        /// <summary>
        /// One countdown used in turn for the flight, stuck and dropped lifetimes; each state
        /// change sets it from the matching field.
        /// </summary>
        float _timeLeft;

        /// <summary>
        /// The simulation proper: the point on the ground under the arrow, its height above that
        /// point, and the two velocities. Fly takes gravity off the height velocity and drag off
        /// the ground velocity.
        /// </summary>
        Vector2 _ground;
        float _height;
        Vector2 _groundVelocity;
        float _heightVelocity;

        /// <summary>
        /// The child transform that Lift raises by the height. It is null when the sprite sits on
        /// the root, and then Lift moves nothing.
        /// </summary>
        Transform _visual;
        Vector3 _visualRest;
        SpriteRenderer _sprite;
        /// <summary>
        /// Enabled only while Lift is asked to group, that is while flying or stuck in the world at
        /// a height. SortLike copies the shooter's sorting onto it.
        /// </summary>
        SortingGroup _group;

        /// <summary>
        /// The volume it is stuck in, and whether that volume was revealed when it stuck. Update
        /// draws the sprite only while the volume's Revealed still equals that value.
        /// </summary>
        HeightVolume _stuckIn;
        bool _stuckInside;
        /// <summary>
        /// Set by Ricochet. A spent arrow that rolls a bounce glances and drops instead of flying
        /// on again, and a spent blunt one always glances; Loose clears it.
        /// </summary>
        bool _spent;

        /// <summary>
        /// Bleeding state: the part bled on, the wound point in that part's own space, seconds of
        /// bleeding left, and the time of the next drip.
        /// </summary>
        Hurtbox _bleedPart;
        Vector2 _wound;
        float _bleedLeft;
        float _nextBleed;

        bool _isBolt;

        /// <summary>
        /// Standing where <em>anyone</em> can pick it up - see <see cref="ArrowPickup"/>.
        /// </summary>
        bool _pick;

        /// <summary>
        /// Set in Awake once _madeScale holds the real scale; until then KeepSize does nothing and
        /// Unparent leaves the scale alone.
        /// </summary>
        bool _madeKnown;

        SpriteRenderer _shadow;
        /// <summary>
        /// Last shown state of the shadow, so UpdateShadow calls SetActive only when it changes.
        /// </summary>
        bool _shadowShown;
        /// <summary>
        /// One white pixel sprite shared by every arrow's shadow.
        /// </summary>
        static Sprite _shadowPixel;

        // lag compensation: how far behind the shooter saw the world, and when it was loosed
        double _seenLag;
        /// <summary>
        /// The tick it was loosed on, measured against in SeenAt.
        /// </summary>
        double _looseTick;
        /// <summary>
        /// Seconds of catch-up still to run while FlyFor is stepping, so SeenAt can place each step
        /// in time; zero otherwise.
        /// </summary>
        float _catchUpLeft;

        // waiting on the authority's verdict for a hit on somebody
        bool _awaiting;
        /// <summary>
        /// The time after which Update stops waiting and treats the hit as a miss.
        /// </summary>
        float _awaitUntil;
        Character _awaited;
        /// <summary>
        /// The character a verdict or a timeout ruled missed. StrikeAlong skips him for the rest of
        /// the flight, so the arrow passes through him.
        /// </summary>
        Character _passedBy;

        /// <summary>
        /// Pin state: the transform met, the meeting point in its space, the world meeting point
        /// and the arrow's own position at pin time. FollowPin moves the arrow by however far that
        /// point has since moved. The saved sorting layer and order are put back by Unpin.
        /// </summary>
        bool _pinned;
        Transform _pinOn;
        Vector2 _pinLocal;
        Vector2 _pinAt;
        Vector3 _pinRoot;
        int _pinLayer;
        int _pinOrder;

        // how deep it may go into a man whose armour stopped or soaked the blow
        const float CaughtDepth = 0.35f;

        /// <summary>
        /// The shield it is stuck in. Drop and Unparent check it to decide which scale to restore.
        /// </summary>
        Shield _inShield;
        /// <summary>
        /// The last shield that got its one parry roll this flight, so crossing the same shield on
        /// later steps does not roll again.
        /// </summary>
        Shield _rolledAgainst;
        /// <summary>
        /// Face coordinates on the shield, each in -1 to 1, and the angle off the shield's outward
        /// direction, all kept by PinTo for FollowShield.
        /// </summary>
        float _shieldU;
        float _shieldV;
        float _shieldTwist;
        /// <summary>
        /// Where the visible cut end sits in the arrow's own space, written by Attach and read by
        /// FollowShield.
        /// </summary>
        Vector3 _cutLocal;
        /// <summary>
        /// The arrow's local scale when it was pinned to a shield. FollowShield stretches from it
        /// and Drop restores it.
        /// </summary>
        Vector3 _restScale;

        /// <summary>
        /// Heard uses it twice: as the cutoff, in seconds, past which a sound-set whizz is not
        /// started, and as the offset into the clip from which the seek is counted.
        /// </summary>
        const float WhizzPeak = 0.25f;

        /// <summary>
        /// Created the first time Show runs, as a child of the sprite, and reused after that;
        /// ShowWhole only disables it.
        /// </summary>
        SpriteMask _mask;
        static Sprite _square;

        public enum Point
        {
            /// <summary>A plain head.</summary>
            Field,

            /// <summary>Long and narrow: goes through armour.</summary>
            Bodkin,

            /// <summary>Wide: cuts, and barely gets through armour.</summary>
            Broadhead,
        }

        /// <summary>
        /// Carried, Flying, Stuck and Dropped. Loose enters Flying, Stop enters Stuck, Drop enters
        /// Dropped and Carry goes back to Carried.
        /// </summary>
        public enum State
        {
            Carried,
            Flying,
            Stuck,
            Dropped,
        }

        /// <summary>
        /// A fixed DamageMix for each head, or one for a blunt missile whatever its head. Field is
        /// the default arm, so any head value not listed takes Field's mix.
        /// </summary>
        public DamageMix Mix
        {
            get
            {
                if (blunt) return new DamageMix(0f, 0f, 1f, 0.35f);

                return head switch
                {
                    Point.Bodkin => new DamageMix(0f, 1f, 0f, 0.75f),
                    Point.Broadhead => new DamageMix(0.6f, 0.4f, 0f, 0.1f),
                    _ => new DamageMix(0f, 0.85f, 0.15f, 0.3f),
                };
            }
        }

        // ---- bleeding ---------------------------------------------------------------------
        void Bleed()
        {
            // Drips only while stuck in a part with bleeding left. The remaining time counts down
            // every frame, even between drips.
            if (_bleedPart == null || _bleedLeft <= 0f || Current != State.Stuck) return;
            _bleedLeft -= Time.deltaTime;
            if (Time.time < _nextBleed) return;
            // The gap between drips grows as the bleeding runs down. With 16 seconds left the
            // factor is 1, giving 0.4 to 1.4 s; with 6 left it is 2, giving 0.8 to 2.8 s.
            _nextBleed = Time.time + UnityEngine.Random.Range(0.4f, 1.4f) * (1f + (16f - _bleedLeft) * 0.1f);
            // The wound is stored in the part's space and turned back into a world point at each
            // drip, so it follows the part as it moves.
            var at = (Vector2)_bleedPart.transform.TransformPoint(_wound);
            Blood.StainBody(_bleedPart.Renderer, at, 0, UnityEngine.Random.Range(0.05f, 0.14f), _bleedPart.Owner, BodyMarks.From.Inside);
        }

        public State Current { get; private set; } = State.Carried;
        public Rigidbody2D Body => _body;

        /// <summary>
        /// Height above the ground - what arcs. Zero unless it is flying or stuck.
        /// </summary>
        public float Height
        {
            get
            {
                // A carried or dropped arrow lies on the ground, so any height left in _height is
                // ignored.
                if (Current != State.Flying && Current != State.Stuck) return 0f;
                return _height;
            }
        }

        /// <summary>The across-the-ground part of the velocity the arrow kept in the air. Zero once it has stopped flying.</summary>
        public Vector2 GroundVelocity => Current != State.Flying ? Vector2.zero : _groundVelocity;

        /// <summary>
        /// How fast the shot is going against how fast it has to be going for its set damage. A blunt
        /// one counts all of its fall; a pointed one only the plunge past its steepest loose.
        /// </summary>
        float SpeedPower => (blunt ? new Vector2(_groundVelocity.magnitude, _heightVelocity).magnitude
                                   : Plunge(_groundVelocity.magnitude, _heightVelocity, maxArcAngle)) / fullDamageSpeed;

        /// <summary>
        /// Along-the-ground speed plus the part of a descent steeper than <paramref name="arc"/>.
        /// </summary>
        public static float Plunge(float along, float rise, float arc)
        {
            // Rising or level shots count only their along speed. along/cos(arc) is the total
            // speed of a shot coming down at exactly the arc angle, so only speed beyond that is
            // added. For example, along 10, rise -10, arc 30: sqrt(200)=14.14, minus 11.55, adds
            // 2.59, giving 12.59.
            if (rise >= 0f) return along;
            var top = Mathf.Sqrt(along * along + rise * rise) - along / Mathf.Cos(arc * Mathf.Deg2Rad);
            return along + Mathf.Max(0f, top);
        }

        public bool FromCrossbow { get; private set; }

        /// <summary>Whether it is a bolt - set as one, or loosed from a crossbow.</summary>
        public bool IsBolt
        {
            // True when marked as a bolt or when it was loosed from a crossbow; the setter touches
            // only the marked flag.
            get => _isBolt || FromCrossbow;
            set => _isBolt = value;
        }

        // what it is, so a live one reports itself
        public ItemData Kind { get; set; }

        /// <summary>
        /// Never while a verdict is awaited. A dropped arrow always qualifies; a stuck one only
        /// when it is not in a shield and has no Character anywhere above its parent.
        /// </summary>
        public bool Pickable => !_awaiting &&
                                (Current == State.Dropped ||
                                 // not a child of a man still, whether a shield or the man's own skin
                                 (Current == State.Stuck && _inShield == null &&
                                  (transform.parent == null ||
                                   transform.parent.GetComponentInParent<Character>() == null)));

        /// <summary>
        /// Extra armour pierce a crossbow bolt gets once it is travelling fast enough. Read off the
        /// speed it has now, so a slowed one pierces less.
        /// </summary>
        public float SpeedPierce => FromCrossbow
            ? Mathf.Clamp01((SpeedPower - 0.6f) / 0.75f) * 0.5f
            : 0f;

        /// <summary>
        /// Keeps the arrow its own made size under whatever it is parented to.
        /// </summary>
        public void KeepSize()
        {
            // the scale it divides by can be zero
            static float Safe(float v) => Mathf.Abs(v) < 0.0001f ? 0.0001f : v;

            // Divides the made scale by the parent's lossy scale on x and y and keeps z. Under a
            // parent of lossy scale 2, the local scale becomes half the made scale, so it still
            // looks the same size.
            if (!_madeKnown) return;
            var parent = transform.parent;
            if (parent == null)
            {
                transform.localScale = _madeScale;
                return;
            }
            var s = parent.lossyScale;
            transform.localScale = new Vector3(_madeScale.x / Safe(s.x), _madeScale.y / Safe(s.y), _madeScale.z);
        }

        /// <summary>
        /// Cuts the arrow out of its parent's hierarchy and gives it its own size back.
        /// </summary>
        private void Unparent()
        {
            // World position is kept. The made scale comes back only when it is not in a shield,
            // because Drop resets a shield-stuck arrow's scale itself.
            transform.SetParent(null, true);
            if (_madeKnown && _inShield == null) transform.localScale = _madeScale;
        }

        private void Awake()
        {
            // Captured before anything can parent it, so KeepSize and Unparent have the arrow's
            // own size to restore.
            _madeScale = transform.localScale;
            _madeKnown = true;
            _body = GetComponent<Rigidbody2D>();
            _damage = GetComponent<WeaponDamage>();
            _sprite = GetComponentInChildren<SpriteRenderer>(true);
            // Only a sprite on a child counts as a separate visual; a sprite on the root leaves
            // _visual null.
            _visual = _sprite != null && _sprite.transform != transform ? _sprite.transform : null;
            if (_visual != null) _visualRest = _visual.localPosition;
            _group = GetComponent<SortingGroup>();
            if (_group == null) _group = gameObject.AddComponent<SortingGroup>();
            _group.enabled = false;             // until something makes it fly - see Lift
            MakeShadow();
            // Leaves it in the Carried state with its body unsimulated and its damage off.
            Carry();
        }

        /// <summary>
        /// The shadow under it as it flies. One pixel at 32 PPU, stretched, so it reads as the
        /// game's pixel art.
        /// </summary>
        void MakeShadow()
        {
            // The pixel sprite is made once and shared. Each arrow's shadow object is created
            // unparented, so OnDestroy destroys it explicitly.
            if (_shadowPixel == null)
            {
                var texture = new Texture2D(1, 1, TextureFormat.RGBA32, false)
                {
                    filterMode = FilterMode.Point,
                    hideFlags = HideFlags.HideAndDontSave,
                };
                texture.SetPixel(0, 0, Color.white);
                texture.Apply();
                _shadowPixel = Sprite.Create(texture, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f), 32f);
            }
            var casting = new GameObject("Arrow Shadow");
            _shadow = casting.AddComponent<SpriteRenderer>();
            _shadow.sprite = _shadowPixel;
            _shadow.sortingLayerName = "GroundClutter";
            _shadow.sortingOrder = 10;
            casting.SetActive(false);
        }

        void UpdateShadow()
        {
            // The shadow exists only while flying.
            if (_shadow == null) return;
            var showing = Current == State.Flying;
            if (_shadowShown != showing) { _shadowShown = showing; _shadow.gameObject.SetActive(showing); }
            if (!showing) return;

            // longer when low, shorter as it climbs; foreshortened along y
            var lift = Mathf.Clamp01(_height / shadowFadeHeight);
            var toward = _groundVelocity.sqrMagnitude > 0.0001f ? _groundVelocity.normalized : Vector2.right;
            // Flying straight along x keeps full length; flying straight up the screen shortens it
            // to 0.6, so at ground level that is 5 against 3. It is never shorter than 0.35 of the
            // full length.
            var squashed = new Vector2(toward.x, toward.y * 0.6f).magnitude;  // faked tilt, foreshortened
            var length = Mathf.Lerp(5f, 3f, lift)
                       * Mathf.Max(0.35f, squashed);
            var ground_t = _shadow.transform;
            ground_t.position = new Vector3(_ground.x, _ground.y, 0f);
            ground_t.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(toward.y, toward.x) * Mathf.Rad2Deg);
            // Rounded because, with the sprite at 32 PPU, one unit of x scale is one pixel, so the
            // shadow stays a whole number of pixels long.
            ground_t.localScale = new Vector3(Mathf.Round(length), 1f, 1f);
            _shadow.color = new Color(0f, 0f, 0f, shadowStrength * (1f - lift * 0.85f));
        }

        void OnDestroy()
        {
            if (_shadow != null) Destroy(_shadow.gameObject);
        }

        /// <summary>Back to being something a hand could lift - held, or picked up off the ground.</summary>
        public void Carry()
        {
            // Clears the shooter and the damage owner, so a carried arrow neither hurts anyone nor
            // remembers who shot it.
            Current = State.Carried;
            _shooter = null;
            Lift(0f, false);
            ShowWhole();
            if (_body != null)
            {
                _body.linearVelocity = Vector2.zero;
                _body.angularVelocity = 0f;
                _body.simulated = false;
            }

            if (_damage != null)
            {
                _damage.SetDamaging(false);
                _damage.owner = null;
            }
        }

        /// <summary>Let fall to the ground, sliding off with <paramref name="velocity"/>.</summary>
        public void Drop(Vector2 velocity = default)
        {
            // out of a shield it was stuck in
            if (_inShield != null)
            {
                // Clearing _inShield first makes Unparent restore the made scale after this.
                transform.localScale = _restScale;
                _inShield = null;
            }

            // Moves the root to where the flying arrow was drawn, because the Lift below puts the
            // visual back at rest on the root.
            if (Current == State.Flying) transform.position = Drawn(_ground, _height, transform.position.z);
            Current = State.Dropped;
            _shooter = null;
            _timeLeft = droppedLifetime;
            Unparent();
            Lift(0f, false);
            ShowWhole();
            if (_damage != null)
            {
                _damage.SetDamaging(false);
                _damage.owner = null;
            }

            if (_body == null) return;
            _body.simulated = true;
            _body.bodyType = RigidbodyType2D.Dynamic;
            // The rigidbody moves only across the ground. Damping slows it to rest, and random
            // scatter and spin are added on top of the given velocity.
            _body.gravityScale = 0f;                    // flat on the ground, not falling any further
            _body.linearDamping = dropDrag;
            _body.angularDamping = dropDrag;
            _body.linearVelocity = velocity + UnityEngine.Random.insideUnitCircle * dropSpeed;
            _body.angularVelocity = UnityEngine.Random.Range(-dropSpin, dropSpin);
        }

        /// <summary>Knocked away by a guard.</summary>
        public void Deflect(Vector2 away)
        {
            // Keeps deflectSpeed of its ground speed, along the away direction or a random one if
            // away is near zero. At speed 20 and the default 0.3, it leaves at 6 plus the drop
            // scatter.
            var speed = _groundVelocity.magnitude;
            var direction = away.sqrMagnitude > 0.0001f ? away.normalized : UnityEngine.Random.insideUnitCircle.normalized;
            Drop(direction * (speed * deflectSpeed));
        }

        // ---- flight ---------------------------------------------------------------------

        /// <summary>
        /// The flight that carries this arrow from where it is to what <paramref name="shooter"/> is
        /// aiming at, at <paramref name="speed"/>: along the ground, with the rise that brings it down
        /// at the target's height. A shot that would have to dive steeper than it may be loosed is
        /// aimed straight down at it instead.
        /// </summary>
        public ArrowFlight Aim(float speed, Character shooter)
        {
            // The flight starts on the shooter's ground line under the arrow, at a height equal to
            // how far the arrow sits above that line.
            var from = (Vector2)transform.position;
            var groundY = shooter != null ? shooter.GroundY : from.y;
            var height = Mathf.Max(0f, from.y - groundY);
            var start = new Vector2(from.x, groundY);
            var aim = shooter != null ? shooter.AimPoint : from + (Vector2)transform.up;

            Vector2 target;
            float targetHeight;
            // Targets are taken in order: a downed aim target, any other aim target, a known
            // ground height under the aim point, and otherwise none.
            if (shooter != null && shooter.AimTarget != null && shooter.AimTarget.IsDown)
            {
                target = aim - Vector2.up * LyingAim;
                targetHeight = LyingAim;
            }
            else if (shooter != null && shooter.AimTarget != null)
            {
                // A standing target: the ground under its x, and an arrival height equal to how
                // far the aim point sits above that ground.
                target = new Vector2(shooter.AimTarget.transform.position.x, shooter.AimTarget.GroundY);
                targetHeight = Mathf.Max(0f, aim.y - target.y);
            }
            else if (shooter != null && shooter.AimGroundY.HasValue)
            {
                target = new Vector2(aim.x, shooter.AimGroundY.Value);
                targetHeight = Mathf.Max(0f, aim.y - target.y);
            }
            else
            {
                // No target and no ground: the aim point is treated as standing above its ground
                // by the arrow's height less the shooter's standingHeight, floored at zero.
                var standing = Mathf.Max(0f, height - (shooter != null ? shooter.standingHeight : 0f));
                target = aim - Vector2.up * standing;
                targetHeight = standing;
            }

            var across = target - start;
            var direction = across.sqrMagnitude > 0.0001f ? across.normalized : (Vector2)transform.up;
            speed = Mathf.Max(0.1f, speed);
            // For example, 10 across at speed 20 with drag 0.4 takes about 0.558 s. The time is
            // clamped to 0.05 to 3 s.
            var time = Mathf.Clamp(FlightTime(across.magnitude, speed, drag), 0.05f, 3f);
            // Solves height + rise*t - gravity*t^2/2 = targetHeight for rise. At equal heights
            // with t 0.558 and gravity 2.5, the rise is about 0.70.
            var rise = (targetHeight - height) / time + 0.5f * gravity * time;
            // The biggest vertical speed a loose at maxArcAngle gives; at speed 20 and 30 degrees
            // that is 11.55.
            var steepest = speed * Mathf.Tan(maxArcAngle * Mathf.Deg2Rad);
            // A needed dive steeper than that, onto something below, is split by Downward into a
            // straight-down shot instead of being clamped.
            if (rise < -steepest && height > targetHeight)
            {
                Downward(across.magnitude, height - targetHeight, speed, gravity, drag, out var along, out var down);
                return new ArrowFlight { Ground = start, Height = height, Velocity = direction * along, Rise = down };
            }
            // Everything else keeps its full along speed. Its rise is clamped to the arc, so a
            // target needing more loft falls short.
            return new ArrowFlight { Ground = start, Height = height, Velocity = direction * speed, Rise = Mathf.Clamp(rise, -steepest, steepest) };
        }

        /// <summary>
        /// Splits <paramref name="speed"/> into along and down for a shot that drops
        /// <paramref name="drop"/> over <paramref name="distance"/>.
        /// </summary>
        public static void Downward(float distance, float drop, float speed, float gravity, float drag, out float along, out float rise)
        {
            // along is the speed times the cosine of the line's dip, never below 0.5. For distance
            // 3, drop 4 and speed 10: straight 5, along 6, time about 0.558 s, rise -4/0.558 +
            // 0.70 = -6.47, within the limit of 8.
            var straight = Mathf.Sqrt(distance * distance + drop * drop);
            along = Mathf.Max(0.5f, speed * (straight > 0.0001f ? distance / straight : 0f));
            var time = Mathf.Clamp(FlightTime(distance, along, drag), 0.02f, 3f);
            rise = -drop / time + 0.5f * gravity * time;
            // Caps the vertical part so along and rise together are no faster than speed.
            var most = Mathf.Sqrt(Mathf.Max(0f, speed * speed - along * along));
            rise = Mathf.Clamp(rise, -most, most);
        }

        /// <summary>Whether a flight could have been loosed as given - within the arc, or a dive no faster than <paramref name="most"/>.</summary>
        public static bool LoosesSo(float along, float rise, float arc, float most)
        {
            // The 2% and 0.1 slack let small rounding pass. The first test is a flight within the
            // arc either way; the second is a dive whose total speed is no more than most.
            if (Mathf.Abs(rise) <= along * Mathf.Tan(arc * Mathf.Deg2Rad) * 1.02f + 0.1f) return true;
            return rise < 0f && Mathf.Sqrt(along * along + rise * rise) <= most * 1.02f + 0.1f;
        }

        /// <summary>How long it takes to cover <paramref name="distance"/> at <paramref name="speed"/> under <paramref name="drag"/>.</summary>
        public static float FlightTime(float distance, float speed, float drag)
        {
            // Under linear drag, distance covered is (speed/drag)(1 - e^(-drag*t)), and this
            // inverts it. At or past 95% of the greatest reachable distance, speed/drag, it falls
            // back to distance/speed. At speed 20 and drag 0.4 that limit is 47.5.
            speed = Mathf.Max(0.1f, speed);
            if (drag <= 0f || drag * distance >= speed * 0.95f) return distance / speed;
            return -Mathf.Log(1f - drag * distance / speed) / drag;
        }

        /// <summary>
        /// Loosed into the open. <paramref name="shooter"/> is kept so its own colliders cannot be
        /// struck by its own arrow.
        /// </summary>
        public void Loose(in ArrowFlight flight, Character shooter)
        {
            // Copies the flight and resets everything that belongs to a single flight: whizz,
            // spent, awaiting, passed-by, the parry roll and the pin.
            _ground = flight.Ground;
            _height = Mathf.Max(0f, flight.Height);
            _groundVelocity = flight.Velocity;
            _heightVelocity = flight.Rise;
            Current = State.Flying;
            _whizzed = false;
            _shooter = shooter;
            // Decided by what the shooter wields at the moment of loosing; SpeedPierce reads it.
            FromCrossbow = shooter != null && ProceduralWeapon.Wielded(shooter) is CrossbowWeapon;
            _timeLeft = flightLifetime;
            _spent = false;
            _awaiting = false;
            _awaited = null;
            _passedBy = null;
            Reports.BalanceLog.Loosed(shooter);

            _loosedAt = flight.Ground;
            // Without a shooter the standing height is taken as the flight height less 0.9.
            var standing = shooter != null ? shooter.standingHeight : flight.Height - 0.9f;
            _loosedHigh = standing > 0.4f;
            // The volume under his feet, probed 0.15 below where he stands. It is null when he is
            // not standing high.
            _loosedOn = _loosedHigh ? HeightVolume.SolidAtAny(_loosedAt, Mathf.Max(0f, standing - 0.15f)) : null;
            _rolledAgainst = null;
            _pinned = false;
            _pinOn = null;

            // The root goes to the ground point and the visual is raised by the height, grouped so
            // it sorts as one drawing.
            Unparent();
            transform.position = new Vector3(_ground.x, _ground.y, transform.position.z);
            Lift(_height, true);
            SortLike(shooter);
            Face(ScreenVelocity);
            if (_body != null)
            {
                // Fly moves the transform itself, so the rigidbody is left unsimulated; its
                // velocity is still kept equal to the ground velocity.
                _body.simulated = false;
                _body.linearVelocity = _groundVelocity;
                _body.angularVelocity = 0f;
            }

            if (_damage != null)
            {
                _damage.owner = shooter;
                _damage.SetDamaging(true);
            }
        }

        /// <summary>Flies it on by <paramref name="seconds"/> at once, in small steps - catching up a late one.</summary>
        public void FlyFor(float seconds)
        {
            // Steps of at most 1/60 s: 0.05 s runs as three. It stops early once the arrow lands
            // or starts waiting on a verdict. _catchUpLeft tells SeenAt how much catching up
            // remains at each step.
            while (seconds > 0f && Current == State.Flying && !_awaiting)
            {
                var step = Mathf.Min(1f / 60f, seconds);
                seconds -= step;
                _catchUpLeft = seconds;
                Fly(step);
            }
            _catchUpLeft = 0f;
        }

        // which shot this is, carried on the projectile
        public ShotKey Key { get; set; }

        /// <summary>Judges hits against the world as the shooter saw it, <paramref name="lagTicks"/> behind.</summary>
        public void JudgeAsSeen(double looseTick, double lagTicks)
        {
            // A zero or negative lag turns rewinding off for this flight.
            _looseTick = looseTick;
            _seenLag = lagTicks > 0d ? lagTicks : 0d;
        }

        private void Update()
        {
            // While waiting, only the pin is followed and the deadline checked. The shadow, the
            // flight and the lifetime all pause.
            if (_awaiting)
            {
                FollowPin();
                if (Time.time >= _awaitUntil) GiveUpWaiting();
                return;
            }

            UpdateShadow();
            if (Current == State.Carried) return;

            if (Current == State.Flying)
            {
                // The step is capped at 0.05 s so a long frame cannot carry it far in one jump.
                Fly(Mathf.Min(Time.deltaTime, 0.05f));
                if (Current != State.Flying)
                {
                    // It stopped flying during this step, whether it stuck, dropped or started
                    // waiting, so the landing noise is made once.
                    Noise.Landed(this);
                    Noise.Make(_ground, 4f, NoiseKind.Impact, _shooter);
                    return;
                }
                Heard();
                _timeLeft -= Time.deltaTime;
                if (_timeLeft <= 0f) Destroy(gameObject);
                return;
            }

            // Hides a world-stuck arrow whenever its volume's reveal state differs from the state
            // it had when the arrow stuck.
            if (_stuckIn != null && _sprite != null) _sprite.enabled = _stuckIn.Revealed == _stuckInside;
            Bleed();
            // Registers with ArrowPickup only once, the first frame it becomes pickable.
            if (!_pick && Pickable)
            {
                _pick = true;
                ArrowPickup.On(this);
            }

            // A lifetime of 0 for the current state means it stays for good, so the timer is not
            // run.
            if ((Current == State.Dropped ? droppedLifetime : stuckLifetime) <= 0f) return;
            _timeLeft -= Time.deltaTime;
            if (_timeLeft <= 0f)
            {
                // Only one lying loose, unparented and stuck in nothing, is baked into the scenery
                // before it goes.
                if (_stuckIn == null && _inShield == null && transform.parent == null) ItemBake.Draw(gameObject);
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// The height is drawn straight up the screen, so its velocity adds to the screen's y.
        /// </summary>
        Vector2 ScreenVelocity => _groundVelocity + Vector2.up * _heightVelocity;

        void Fly(float dt)
        {
            var nextGround = _ground + _groundVelocity * dt;
            var nextHeight = _height + _heightVelocity * dt;
            // how far along this step it reaches the ground; past 1 when it does not
            var landing = nextHeight <= 0f ? (_height > 0f ? _height / (_height - nextHeight) : 0f) : 2f;
            // Walls are searched only up to the landing point. until is the earlier of wall and
            // landing, so StrikeAlong ignores bodies past either.
            var walled = WallAlong(nextGround, nextHeight, Mathf.Min(landing, 1f), out var wall);
            var until = Mathf.Min(landing, walled);

            // Shields and bodies are tested first, so one met before the wall or ground in this
            // step takes the arrow.
            if (StrikeAlong(nextGround, nextHeight, until)) return;
            if (Modes.Brawl.ArenaBorder.Outside(nextGround))
            {
                Drop();
                return;
            }
            // A wall met no later than the landing wins, and the arrow sticks at that fraction.
            if (walled <= 1f && walled <= landing)
            {
                StickInWorld(wall, walled, nextGround, nextHeight);
                return;
            }
            if (landing <= 1f)
            {
                StickInWorld(null, landing, nextGround, nextHeight);
                return;
            }

            _ground = nextGround;
            _height = nextHeight;
            // Gravity and drag are applied after the move. Drag divides by 1+drag*dt, which is
            // about 0.9934 per 1/60 s step at drag 0.4.
            _heightVelocity -= gravity * dt;
            _groundVelocity *= 1f / (1f + drag * dt);
            transform.position = new Vector3(_ground.x, _ground.y, transform.position.z);
            Lift(_height, true);
            if (faceTravel) Face(ScreenVelocity);
            if (_body != null) _body.linearVelocity = _groundVelocity;
            UpdateShadow();
        }

        /// <summary>The first fraction of this step, up to <paramref name="until"/>, at which it is inside a wall; 2 for none.</summary>
        float WallAlong(Vector2 nextGround, float nextHeight, float until, out HeightVolume wall)
        {
            // Samples along the full three-dimensional step. A step of 0.5 at sampleStep 0.08
            // gives ceil(6.25) = 7 samples. Sampling starts at i=1, so the current position is not
            // tested again.
            wall = null;
            var distance = new Vector3(nextGround.x - _ground.x, nextGround.y - _ground.y, nextHeight - _height).magnitude;
            var steps = Mathf.Max(1, Mathf.CeilToInt(distance / sampleStep));
            for (int i = 1; i <= steps; i++)
            {
                var fraction = (float)i / steps;
                if (fraction > until) break;
                var at = Vector2.Lerp(_ground, nextGround, fraction);
                var level = Mathf.Lerp(_height, nextHeight, fraction);
                // Shot from high up, fences near the loosing point and the volume the shooter
                // stands on are passed to SolidAtAny to be cleared.
                wall = _loosedHigh
                    ? HeightVolume.SolidAtAny(at, level, _loosedAt, clearsFenceWithin, _loosedOn, LoosedOnClear)
                    : HeightVolume.SolidAtAny(at, level);
                if (wall != null) return fraction;
            }
            wall = null;
            return 2f;
        }

        /// <summary>Whether it struck a shield or a body on this step, up to <paramref name="until"/>.</summary>
        bool StrikeAlong(Vector2 nextGround, float nextHeight, float until)
        {
            // The linecast runs between drawn positions, ground plus height, because colliders sit
            // where things are drawn. The break relies on touches arriving in order along the
            // step.
            foreach (var touch in Touches((Vector2)Drawn(_ground, _height, 0f), (Vector2)Drawn(nextGround, nextHeight, 0f), nextGround, nextHeight))
            {
                if (touch.fraction > until) break;
                var shield = touch.shield;
                var part = touch.part;
                var struck = shield != null ? shield.Owner : part != null ? part.Owner : null;
                var point = touch.Point;

                // Passes through: anyone already ruled missed, the shooter's own colliders, and a
                // shield at least half open where it is met.
                if (struck != null && struck == _passedBy) continue;
                if (_shooter != null && touch.collider != null && _shooter.Owns(touch.collider.transform)) continue;
                if (shield != null && shield.OpenAt(point) >= 0.5f) continue;

                // somebody else's call - wait to be told how it went
                if (struck != null && struck != _shooter && touch.level && (part == null || !part.Fallen))
                {
                    switch (CombatNet.MissileRoute(_shooter, struck))
                    {
                        case Route.Claim:
                            if (_damage != null)
                            {
                                // Damage is scaled to the current speed before the claim is built,
                                // so the claim carries the slowed or quickened harm.
                                _damage.ScaleBySpeed(SpeedPower);
                                CombatNet.ArrowClaim(_shooter, struck, _damage.ArrowClaim(struck, part, shield != null, touch.collider, point));
                            }
                            // Claim: this side sends the claim and waits. Report: it waits as
                            // incoming and reports the meeting. Ignore: it waits as incoming and
                            // sends nothing.
                            Await(struck, false, in touch);
                            return true;
                        case Route.Report:
                            Await(struck, true, in touch);
                            if (_damage != null)
                            {
                                _damage.ScaleBySpeed(SpeedPower);
                                CombatNet.MeetArrow(this, _shooter, struck, _damage.ArrowClaim(struck, part, shield != null, touch.collider, point));
                            }
                            return true;
                        case Route.Ignore:
                            Await(struck, true, in touch);
                            return true;
                    }
                }

                if (shield != null)
                {
                    // Shields of the shooter or his allies, and shields not at the right depth,
                    // let it by.
                    if (shield.Owner == _shooter || WeaponDamage.Allied(_shooter, shield.Owner) || !touch.level) continue;
                    if (shield.Planted && (shield.PlantedBy == _shooter || WeaponDamage.Allied(_shooter, shield.PlantedBy))) continue;
                    // A shield that can parry rolls once. arrowCatch.x is the catch chance when
                    // its owner is not guarding and .y when he is; a roll above that chance lets
                    // the arrow by.
                    if (shield.canParry)
                    {
                        // one roll per shield
                        if (_rolledAgainst == shield) continue;
                        _rolledAgainst = shield;
                        var guarding = shield.Owner != null && shield.Owner.IsGuarding;
                        if (UnityEngine.Random.value > (guarding ? shield.arrowCatch.y : shield.arrowCatch.x)) continue;
                    }
                    // Told reports the result only when CombatNet is active.
                    StickInShield(shield, point);
                    Told(ArrowFate.Shield, shield.Owner, null, point);
                    return true;
                }

                // Bodies must belong to someone other than the shooter and be at the right depth.
                if (part == null) continue;
                if (_shooter != null && part.Owner == _shooter) continue;
                if (!touch.level) continue;

                // A fallen part takes a fixed corpse hit of 15 and the arrow sticks, with nothing
                // reported.
                if (part.Fallen)
                {
                    if (part.Damagable != null) part.Damagable.HitCorpse(15f, _groundVelocity, part, _shooter, false);
                    StickInBody(part, point);
                    return true;
                }

                if (_damage == null) continue;
                _damage.ScaleBySpeed(SpeedPower);
                // Strike applies the damage. Outcomes other than the two handled leave the arrow
                // to go on to the next touch.
                switch (_damage.Strike(touch.collider, null, 0f))
                {
                    case WeaponDamage.Outcome.Landed:
                        // turned by plate: it glances off
                        if (part.Damagable != null && part.Damagable.LastBlowMet.GetValueOrDefault() == ArmorPiece.Kind.Plate &&
                            (part.Damagable.LastBlowStopped || part.Damagable.LastBlowSoaked))
                        {
                            ImpactEffects.Hit(Core.Enums.HitMaterial.Metal, point, -ScreenVelocity, 0.6f, point.y - part.GroundY);
                            Glance(point);
                            Told(ArrowFate.Glance, part.Owner, part, point);
                            return true;
                        }
                        // through a severed limb it carries on, slowed
                        if (part.Part != null && part.Part.IsSevered)
                        {
                            // Half speed both ways; the break below lets the loop carry on to the
                            // next touch.
                            _groundVelocity *= 0.5f;
                            _heightVelocity *= 0.5f;
                        }
                        else
                        {
                            StickInBody(part, point);
                            Told(ArrowFate.Stuck, part.Owner, part, point);
                            return true;
                        }
                        break;

                    // The step ends here with only the report; no movement of the arrow happens in
                    // this method.
                    case WeaponDamage.Outcome.Guarded:
                        Told(ArrowFate.Guarded, part.Owner, part, point);
                        return true;
                }
            }
            // Nothing on this step stopped it.
            return false;
        }

        /// <summary>Everything the step from <paramref name="from"/> to <paramref name="to"/> crosses, rewound to what the shooter saw.</summary>
        Touch[] Touches(Vector2 from, Vector2 to, Vector2 nextGround, float nextHeight)
        {
            // When a tick is given, the colliders are rewound to it for the linecast. The finally
            // restores them even if building the touches throws.
            var seen = SeenAt(from, to);
            var rewind = double.IsNaN(seen) ? default : LagComp.Rewind(seen, _shooter, from, to, 0f);
            try
            {
                // Shares one static buffer of sixteen with every arrow, so hits beyond sixteen are
                // not reported; the results are copied out before returning.
                var count = Physics2D.Linecast(from, to, Hurtbox.Filter, Hits);
                if (count == 0) return NoTouch;

                var touches = new Touch[count];
                for (int i = 0; i < count; i++)
                {
                    var hit = Hits[i];
                    var shield = Shield.Of(hit.collider);
                    // A collider that belongs to a shield is read only as that shield, never as a
                    // body part.
                    var part = shield == null ? Hurtbox.Of(hit.collider) : null;
                    // The hit point is stored in the space of what was hit, so Touch.Point moves
                    // with it.
                    var on = shield != null ? shield.transform : part != null ? part.transform : hit.collider.transform;
                    // The ground y under the arrow at this hit, used for the depth test.
                    var groundY = Vector2.Lerp(_ground, nextGround, hit.fraction).y;
                    var lying = part != null && (part.Fallen || part.Owner.IsDown);
                    var level = Mathf.Lerp(_height, nextHeight, hit.fraction);
                    touches[i] = new Touch
                    {
                        collider = hit.collider,
                        fraction = hit.fraction,
                        shield = shield,
                        part = part,
                        on = on,
                        local = on.InverseTransformPoint(hit.point),
                        level = shield != null
                            ? shield.AtDepth(groundY, depthSlack)
                            : part != null && (lying ? level <= LyingHigh : part.AtDepth(groundY, depthSlack)),
                    };
                }
                return touches;
            }
            finally
            {
                rewind.Dispose();
            }
        }

        /// <summary>The tick to judge this step at, or NaN for now.</summary>
        double SeenAt(Vector2 from, Vector2 to)
        {
            // Without a lag, or on a machine that does not decide, the step is judged against the
            // world as it is now.
            if (_seenLag <= 0d || !Authority.Decides) return double.NaN;
            var now = ReplicationRuntime.ServerTickNow;
            var tickHz = ReplicationRuntime.TickHz;
            // only the start of a flight is judged as seen
            if (CatchUpView.At(now, 0d, _catchUpLeft, tickHz) - _looseTick >= 0.25f * tickHz)
            {
                _seenLag = 0d;
                return double.NaN;
            }
            // A rewind is skipped when nobody but the shooter is near.
            if (!Nearby(from, to)) return double.NaN;
            return CatchUpView.At(now, _seenLag, _catchUpLeft, tickHz);
        }

        /// <summary>Whether anybody but the shooter is near enough to this step to be worth rewinding for.</summary>
        bool Nearby(Vector2 from, Vector2 to)
        {
            // A circle around the step's middle, half the step long plus 3 in radius. A step of
            // length 1 searches a radius of 3.5.
            var middle = (from + to) * 0.5f;
            var reach = (to - from).magnitude * 0.5f + 3f;
            foreach (var character in Character.All)
            {
                if (character == null || character == _shooter) continue;
                if (((Vector2)character.transform.position - middle).sqrMagnitude <= reach * reach) return true;
            }
            return false;
        }

        /// <summary>
        /// Server-judged: it stays visible, pinned where it met, for Shots.Patience. Otherwise it
        /// is hidden for 0.6 s.
        /// </summary>
        void Await(Character struck, bool incoming, in Touch at)
        {
            _awaiting = true;
            _awaited = struck;
            if (CombatNet.ServerJudged)
            {
                _awaitUntil = Time.time + Shots.Patience;
                Pin(at.on, at.Point, at.Over);
            }
            else
            {
                _awaitUntil = Time.time + 0.6f;
                Seen(false);
            }

            // Incoming waits register through CombatNet.Incoming, claims through
            // CombatNet.Awaiting.
            if (incoming)
            {
                CombatNet.Incoming(this);
                return;
            }
            CombatNet.Awaiting(this);
        }

        /// <summary>Holds it where it met <paramref name="on"/> while the verdict is awaited.</summary>
        void Pin(Transform on, Vector2 point, Renderer over)
        {
            _pinned = true;
            _pinOn = on;
            _pinAt = point;
            // Without a transform the point is kept as a world position.
            _pinLocal = on != null ? (Vector2)on.InverseTransformPoint(point) : point;
            if (_shadow != null) _shadow.gameObject.SetActive(false);
            _shadowShown = false;
            // Drops the visual to rest on the root and hides the shadow, since it now shows at the
            // meeting point.
            Lift(0f, false);
            if (_sprite != null)
            {
                _pinLayer = _sprite.sortingLayerID;
                _pinOrder = _sprite.sortingOrder;
                // Draws it just over the renderer it met, so it shows on top of the shield or
                // body.
                if (over != null)
                {
                    _sprite.sortingLayerID = over.sortingLayerID;
                    _sprite.sortingOrder = over.sortingOrder + 1;
                }
            }

            var toward = ScreenVelocity.sqrMagnitude > 0.0001f ? ScreenVelocity.normalized : (Vector2)transform.up;
            // Pinned sunk halfway through embedRange: with the defaults, 0.375 in, so 0 to 0.625
            // of its length shows. Without a sprite, the tip is put at the point instead.
            if (Show(0f, 1f - Mathf.Lerp(embedRange.x, embedRange.y, 0.5f), out var end))
                transform.position += (Vector3)(point - (Vector2)end + toward * sink);
            else
                transform.position += (Vector3)(point - Head + toward * sink);
            _pinRoot = transform.position;
        }

        void FollowPin()
        {
            if (!_pinned || _pinOn == null) return;
            // Moves the arrow by how far the met point has moved since pinning, so it rides along
            // with a moving target.
            var now = (Vector2)_pinOn.TransformPoint(_pinLocal);
            transform.position = _pinRoot + (Vector3)(now - _pinAt);
        }

        void Unpin()
        {
            // Puts back sorting, mask and pose. The flight resumes from _ground and _height, which
            // did not change while it waited.
            if (!_pinned) return;
            _pinned = false;
            _pinOn = null;
            ShowWhole();
            if (_sprite != null)
            {
                _sprite.sortingLayerID = _pinLayer;
                _sprite.sortingOrder = _pinOrder;
            }
            transform.position = new Vector3(_ground.x, _ground.y, transform.position.z);
            Lift(_height, true);
            Face(ScreenVelocity);
        }

        /// <summary>
        /// The this != null check uses Unity's overloaded equality, so an arrow already destroyed
        /// reports that it is not awaiting.
        /// </summary>
        public bool Awaiting => _awaiting && this != null;
        public Character Shooter => _shooter;
        public Character AwaitedBody => _awaited;

        /// <summary>Reports how a hit it judged itself went.</summary>
        void Told(ArrowFate fate, Character victim, Hurtbox part, Vector2 point)
        {
            // Server-judged games hand the result to Shots; others report it through CombatNet.
            if (!CombatNet.Active || victim == null) return;
            if (CombatNet.ServerJudged)
            {
                Shots.Landed(this, fate, victim, part, point);
                return;
            }
            CombatNet.ArrowLanded(_shooter, victim, fate, part, point);
        }

        /// <summary>The authority's verdict on the hit it is waiting on.</summary>
        public void Verdict(ArrowFate fate, Hurtbox part, Shield shield, Vector2 point, int seed)
        {
            // A verdict is taken only once, while waiting; the arrow is unpinned and shown before
            // the fate is applied.
            if (!_awaiting) return;
            _awaiting = false;
            Unpin();
            Seen(true);

            switch (fate)
            {
                case ArrowFate.Stuck when part != null:
                {
                    // The rolls inside sticking run in a scope built from the verdict's seed. The
                    // finally disposes the scope even if sticking throws.
                    var scope = NetRandom.Scope(seed);
                    try { StickInBody(part, point); }
                    finally { scope.Dispose(); }
                    return;
                }
                case ArrowFate.Shield when shield != null:
                {
                    var scope = NetRandom.Scope(seed);
                    // Goes straight to Impact with the shield's odds; StickInShield and its
                    // shield.Take are not called here.
                    try { Impact(new Hold { shield = shield, surface = point, odds = OddsFor(shield.material) }); }
                    finally { scope.Dispose(); }
                    return;
                }
                case ArrowFate.Glance:
                    Glance(point);
                    return;
                case ArrowFate.Guarded:
                    // Guarded sends it back the way it came through Deflect.
                    Deflect(-_groundVelocity);
                    return;
            }
            // missed him - fly on through
            _passedBy = _awaited;
        }

        public void PassOn()
        {
            if (_awaiting) GiveUpWaiting();
        }

        /// <summary>
        /// Timing out is treated the same as a miss verdict.
        /// </summary>
        void GiveUpWaiting()
        {
            _awaiting = false;
            _passedBy = _awaited;
            Unpin();
            Seen(true);
        }

        void Seen(bool shown)
        {
            // Hides only the renderers enabled right now and remembers them, so showing again
            // re-enables just those.
            if (!shown)
            {
                _hidden.Clear();
                foreach (var renderer in GetComponentsInChildren<Renderer>(true))
                {
                    if (!renderer.enabled) continue;
                    renderer.enabled = false;
                    _hidden.Add(renderer);
                }
                if (_shadow != null) _shadow.gameObject.SetActive(false);
                _shadowShown = false;
                return;
            }

            foreach (var renderer in _hidden)
                if (renderer != null) renderer.enabled = true;
            _hidden.Clear();
        }

        void StickInBody(Hurtbox part, Vector2 point)
        {
            // A part without a Damagable is taken as flesh.
            var odds = OddsFor(part.Damagable != null ? part.Damagable.material : Core.Enums.HitMaterial.Flesh);
            // armour took most of it: only the head goes in
            if (part.Damagable != null && !part.Fallen && (part.Damagable.LastBlowStopped || part.Damagable.LastBlowSoaked))
                odds.depth = Mathf.Min(odds.depth, CaughtDepth);
            Impact(new Hold { part = part, surface = point, odds = odds });
        }

        void StickInShield(Shield shield, Vector2 point)
        {
            // The shield takes the speed-scaled harm, or 10 without a WeaponDamage. A shield
            // broken by it glances the arrow off instead of holding it.
            var toward = _groundVelocity.sqrMagnitude > 0.0001f ? _groundVelocity.normalized : Vector2.down;
            if (_damage != null) _damage.ScaleBySpeed(SpeedPower);
            shield.Take(_damage != null ? _damage.Harm : 10f, point, toward, WoundKind.Arrow, _shooter, null, -1);
            if (shield.Health <= 0f)
            {
                Glance(point);
                return;
            }
            Impact(new Hold { shield = shield, surface = point, odds = OddsFor(shield.material) });
        }

        /// <summary>Remembers where on the shield's face it is stuck, so it can follow the shield about.</summary>
        void PinTo(Shield shield, Vector2 surface)
        {
            _inShield = shield;
            _restScale = transform.localScale;
            var outward = shield.Outward;
            var half = shield.FaceHalf;
            var middle = shield.FaceMiddle;
            var side = -outward.y;
            // u runs across the face and is taken from the hit only when the face is turned far
            // enough toward or away from the screen (|side| above 0.2); otherwise it is random
            // within ±0.4. With the middle at x 0, half width 0.5 and outward (0,-1), a hit at x
            // 0.25 gives u 0.5.
            _shieldU = Mathf.Abs(side) > 0.2f
                ? Mathf.Clamp((surface.x - middle.x) / (half.x * side), -1f, 1f)
                : UnityEngine.Random.Range(-0.4f, 0.4f);
            _shieldV = Mathf.Clamp((surface.y - middle.y) / half.y, -1f, 1f);
            var back = _groundVelocity.sqrMagnitude > 0.0001f ? -_groundVelocity.normalized : outward;
            // The tilt of the shaft off the face's outward direction, clamped to ±60 degrees.
            _shieldTwist = Mathf.Clamp(Vector2.SignedAngle(outward, back), -60f, 60f);
        }

        /// <summary>Keeps a stuck arrow on <paramref name="shield"/>'s face as it turns.</summary>
        public void FollowShield(Shield shield)
        {
            // Does nothing unless this arrow is stuck in that very shield.
            if (shield != _inShield || Current != State.Stuck) return;

            var outward = shield.Outward;
            var pointing = (Vector2)(Quaternion.Euler(0f, 0f, _shieldTwist) * outward);
            // Squashes the shaft's y by 0.55 for depth and shortens the scale to match, never
            // below 0.3. A shield facing straight up the screen gives a y scale of 0.55.
            var drawn = new Vector2(pointing.x, pointing.y * 0.55f);
            Face(-drawn);
            transform.localScale = new Vector3(_restScale.x, _restScale.y * Mathf.Max(0.3f, drawn.magnitude), _restScale.z);

            var half = shield.FaceHalf;
            // Rebuilds the face point from u and v and moves the arrow so its cut end lands there.
            var at = shield.FaceMiddle + new Vector2(-outward.y * _shieldU * half.x, _shieldV * half.y);
            var cut = (Vector2)transform.TransformPoint(_cutLocal);
            transform.position += (Vector3)(at - cut);

            var look = shield.Look;
            if (_sprite == null || look == null) return;
            _sprite.sortingLayerID = look.sortingLayerID;
            // Drawn behind the shield when its face points up the screen, and in front otherwise.
            _sprite.sortingOrder = look.sortingOrder + (outward.y > 0.3f ? -1 : 1);
            if (_mask != null)
            {
                _mask.frontSortingLayerID = _sprite.sortingLayerID;
                _mask.backSortingLayerID = _sprite.sortingLayerID;
                _mask.frontSortingOrder = _sprite.sortingOrder;
                _mask.backSortingOrder = _sprite.sortingOrder - 1;
            }
        }

        void StickInWorld(HeightVolume wall, float fraction, Vector2 nextGround, float nextHeight)
        {
            // Moves to where along the step it met the wall or the ground, never below ground
            // level.
            _ground = Vector2.Lerp(_ground, nextGround, fraction);
            _height = Mathf.Max(0f, Mathf.Lerp(_height, nextHeight, fraction));
            Impact(new Hold
            {
                wall = wall,
                surface = Drawn(_ground, _height, 0f),
                odds = wall != null ? OddsFor(wall.material) : ground,
            });
        }

        struct Touch
        {
            public Collider2D collider;
            public float fraction;
            public Shield shield;
            public Hurtbox part;
            /// <summary>
            /// Whether the arrow is at the right height or depth to hit; a touch that is not level
            /// does not hit, only passes.
            /// </summary>
            public bool level;

            /// <summary>
            /// Where it meets, in the transform's own space, so the point moves with what was hit.
            /// </summary>
            public Transform on;
            public Vector2 local;

            public Vector2 Point => on != null ? (Vector2)on.TransformPoint(local) : local;
            public Renderer Over => shield != null ? shield.Look : part != null ? part.Renderer : null;
        }

        /// <summary>
        /// Each one built sets at most one of part, wall and shield; all null means the ground.
        /// </summary>
        struct Hold
        {
            public Hurtbox part;
            public HeightVolume wall;
            public Shield shield;
            public Vector2 surface;
            public SurfaceOdds odds;
        }

        /// <summary>
        /// Sent with Struck. ground is the point on the ground under the surface, height is how far
        /// the surface sits above it, and stayedIn is whether the arrow stays lodged.
        /// </summary>
        public struct Strike
        {
            public Vector2 surface;
            public Vector2 ground;
            public float height;
            public HeightVolume wall;
            public Hurtbox part;
            public Shield shield;
            public Core.Enums.HitMaterial material;
            public bool stayedIn;
            public bool OnGround => wall == null && part == null && shield == null;
        }

        /// <summary>
        /// Roll checks bounce and then snap against one draw, so the two together should not exceed
        /// 1; whatever chance is left sticks.
        /// </summary>
        [Serializable]
        public struct SurfaceOdds
        {
            public Core.Enums.HitMaterial material;
            [Range(0f, 1f)] public float bounce;
            [Tooltip("Chance it snaps - the front stays in, the back half drops.")]
            [Range(0f, 1f)] public float snap;
            [Tooltip("How far it lets an arrow in - 1 for flesh, low for stone or metal.")]
            [Range(0f, 1.5f)] public float depth;
        }

        /// <summary>
        /// Raised from Impact before the outcome is applied, so listeners see the arrow still where
        /// it met.
        /// </summary>
        public event Action<Arrow, Strike> Struck;

        void Heard()
        {
            // The flying noise goes out every frame; the rest concerns only the local player's
            // whizz.
            Noise.Flying(this, _ground, whizzRange, _shooter);
            // && binds tighter than ||, so this returns once it has already whizzed, or when there
            // is neither a clip nor ready sound sets.
            if (_whizzed || whizzSound == null && !CombatSounds.Ready) return;
            if (_listener == null || LocalBinding.Changed(ref _localSeen)) _listener = PlayerMovement.Find();
            // The shooter never hears his own arrow, and a dead listener hears nothing.
            if (_listener == null || _listener == _shooter || !_listener.IsAlive) return;

            var toward = (Vector2)_listener.transform.position - _ground;
            if (toward.sqrMagnitude > whizzRange * whizzRange) return;

            // how far past closest approach it is, in seconds
            var speed = _groundVelocity.sqrMagnitude;
            // The listener's offset projected on the velocity, over speed squared: seconds until
            // the arrow is closest to him, zero once it is past.
            var past = speed > 0.01f ? Mathf.Max(0f, Vector2.Dot(toward, _groundVelocity) / speed) : 0f;
            // A sound-set whizz waits until closest approach is within WhizzPeak.
            if (whizzSound == null && past > WhizzPeak) return;
            _whizzed = true;

            // A prefab clip plays at once, with no timing.
            if (whizzSound != null)
            {
                Audio.AudioManager.SpawnSound(whizzSound, Drawn(_ground, _height, 0f), true,
                    6f, 1f, true, 0.9f, 1.1f, 1f, false, true, null, 1f, Audio.AudioBus.Combat, false, false);
                return;
            }

            // started partway in, so its peak lands as it passes
            var source = Audio.SoundSets.Play("Combat/Arrow/Whizz", Drawn(_ground, _height, 0f), 1f,
                                              6f, UnityEngine.Random.Range(0.92f, 1.08f), Audio.AudioBus.Combat);
            if (source != null && source.clip != null && past < 0.245f)
            {
                // Seeks so the mark WhizzPeak into the clip plays at closest approach: 0.1 s away,
                // it starts 0.15 s in. The seek never goes past the clip's end, and a 0.04 s fade
                // covers the jump.
                source.time = Mathf.Min(WhizzPeak - past, source.clip.length - 0.05f);
                Audio.AudioManager.FadeIn(source, 0.04f);
            }
        }

        void Impact(Hold hold)
        {
            // Depth is rolled before the fate, so the random draws run in the same order every
            // impact.
            var depth = Depth(hold.odds);
            Burst(hold);

            var bounce = Roll(hold.odds);
            // A bounce that does not fly on: a spent arrow, or one off a man or a shield.
            var fall_short = bounce == Fate.Bounce && (_spent || hold.part != null || hold.shield != null);
            // A body's own ground line, otherwise the arrow's ground point.
            var struck_ground = hold.part != null ? hold.part.GroundY : _ground.y;
            Struck?.Invoke(this, new Strike
            {
                surface = hold.surface,
                ground = new Vector2(hold.surface.x, struck_ground),
                height = Mathf.Max(0f, hold.surface.y - struck_ground),
                wall = hold.wall,
                part = hold.part,
                shield = hold.shield,
                material = hold.odds.material,
                stayedIn = !blunt && bounce != Fate.Bounce && !fall_short
            });

            // a blunt one never goes in: it thuds against it and falls, or bounces off a wall
            if (blunt)
            {
                // A blunt one falls off a man, a shield, or anything after a ricochet, and
                // ricochets off a fresh wall or the ground, whatever the roll.
                if (hold.part != null || hold.shield != null || _spent)
                    Glance(hold.surface, hold.part == null && hold.shield == null);
                else Ricochet(hold);
                return;
            }

            // A second bounce does not fly on; it falls.
            if (bounce == Fate.Bounce && _spent) { Glance(hold.surface, hold.part == null && hold.shield == null); return; }

            switch (bounce)
            {
                case Fate.Bounce:
                    // off a man or a shield it falls; off the world it flies on
                    if (hold.part != null || hold.shield != null) Glance(hold.surface);
                    else Ricochet(hold);
                    break;

                case Fate.Snap:
                    StickSound(hold);
                    Snap(hold, depth);
                    break;

                // Stick: the whole front shows, down to the surface.
                default:
                    StickSound(hold);
                    Attach(hold, 0f, depth);
                    break;
            }
        }

        /// <summary>
        /// Sticks it in whatever the hold is on, showing only the part from <paramref name="from"/>
        /// up to what is left out of it.
        /// </summary>
        /// <param name="from">Where along its length the shown part starts, 0-1.</param>
        /// <param name="depth">How much of its length is sunk in, 0-1.</param>
        void Attach(Hold hold, float from, float depth)
        {
            // Stop sets the Stuck state, the stuck lifetime and the body and damage off before
            // anything is parented.
            Stop();

            if (hold.part != null)
            {
                // Parented keeping its world pose, then set on the surface point so it moves with
                // the part.
                transform.SetParent(hold.part.transform, true);
                transform.position = new Vector3(hold.surface.x, hold.surface.y, transform.position.z);
                // narrowed with a part drawn turned
                var turn = hold.part.GetComponentInParent<DrawnTurn>();
                // A part drawn turned has its width narrowed, and the arrow is narrowed on x to
                // match.
                if (turn != null && turn.Width < 0.999f)
                {
                    var scale = transform.localScale;
                    scale.x *= turn.Width;
                    transform.localScale = scale;
                }
                Lift(0f, false);
                // Sorted just over the part's renderer.
                if (_sprite != null && hold.part.Renderer != null)
                {
                    _sprite.sortingLayerID = hold.part.Renderer.sortingLayerID;
                    _sprite.sortingOrder = hold.part.Renderer.sortingOrder + 1;
                }
                // bleeding from where it went in - flesh only
                if (hold.odds.material == Core.Enums.HitMaterial.Flesh && hold.part.Renderer != null)
                {
                    _bleedPart = hold.part;
                    _wound = hold.part.transform.InverseTransformPoint(hold.surface);
                    // Bleeds for 8 to 16 s, which also sets how slow the later drips get.
                    _bleedLeft = UnityEngine.Random.Range(8f, 16f);
                    _nextBleed = 0f;            // first drip at once
                    Gore.Punch(hold.part, hold.surface);
                }
            }
            else if (hold.shield != null)
            {
                // it follows the shield about
                transform.SetParent(hold.shield.transform, true);
                transform.position = new Vector3(hold.surface.x, hold.surface.y, transform.position.z);
                Lift(0f, false);
            }
            else
            {
                // a child of what it is stuck in, so it goes with it
                transform.SetParent(hold.wall != null ? hold.wall.transform : null, true);
                transform.position = new Vector3(_ground.x, _ground.y, transform.position.z);
                Lift(_height, true);
                _stuckIn = hold.wall;
                // Saved so Update can hide it when the wall's reveal state changes.
                _stuckInside = hold.wall != null && hold.wall.Revealed;
            }

            // cut back to the part left showing, and moved so its cut end sits in the surface
            if (Show(from, 1f - depth, out var end))
            {
                var toward = ScreenVelocity.sqrMagnitude > 0.0001f ? ScreenVelocity.normalized : (Vector2)transform.up;
                transform.position += (Vector3)(hold.surface - (Vector2)end + toward * sink);
                // where the visible end ended up, in its own space
                _cutLocal = transform.InverseTransformPoint(hold.surface);
            }
            // Done after parenting and masking, so _restScale and _cutLocal are as they are on the
            // shield.
            if (hold.shield != null) PinTo(hold.shield, hold.surface);
        }

        /// <summary>
        /// The puff of whatever the surface is made of, thrown back the way it came.
        /// </summary>
        void Burst(Hold hold)
        {
            // Strength is the full speed against fullDepthSpeed; at 7 with the default 14 it is
            // 0.5.
            var toward = -ScreenVelocity;
            var strength = Mathf.Clamp01(new Vector3(_groundVelocity.x, _groundVelocity.y,
                                                    _heightVelocity).magnitude / fullDepthSpeed);

            // Shields and flesh get no puff here.
            if (hold.shield != null)
                return;
            if (hold.part != null)
            {
                if (hold.odds.material == Core.Enums.HitMaterial.Flesh) return;
                // A body's puff gets its height above the part's ground; a wall's gets the arrow's
                // height.
                ImpactEffects.Hit(hold.odds.material, hold.surface, toward, strength, hold.surface.y - hold.part.GroundY);
            }
            else if (hold.wall != null) ImpactEffects.Hit(hold.wall.material, hold.surface, toward, strength, _height);
            else ImpactEffects.HitGround(hold.surface, toward, strength);
        }

        float Depth(SurfaceOdds odds)
        {
            // At full depth speed power is 1, so the depth before scaling is embedRange.y. At 7 of
            // 14 it is 0.375; times wood's 0.7 that is 0.26, then jitter is added and the result
            // is clamped to 0.02 to 0.9.
            var power = Mathf.Clamp01(new Vector3(_groundVelocity.x, _groundVelocity.y, _heightVelocity).magnitude / fullDepthSpeed);
            var depth = Mathf.Lerp(embedRange.x, embedRange.y, power);
            depth = depth * odds.depth + UnityEngine.Random.Range(-depthJitter, depthJitter);
            return Mathf.Clamp(depth, 0.02f, 0.9f);
        }

        SurfaceOdds OddsFor(Core.Enums.HitMaterial material)
        {
            // The first entry for a material wins. An unlisted material never bounces or snaps and
            // takes full depth.
            foreach (var odds in surfaces)
                if (odds.material == material) return odds;
            return new SurfaceOdds { material = material, depth = 1f };
        }

        enum Fate { Stick, Bounce, Snap }

        /// <summary>
        /// One draw against the running sum. For metal at 0.25 bounce and 0.2 snap: under 0.25 it
        /// bounces, under 0.45 it snaps, otherwise it sticks (55%).
        /// </summary>
        static Fate Roll(SurfaceOdds odds)
        {
            var roll = UnityEngine.Random.value;
            if (roll < odds.bounce) return Fate.Bounce;
            if (roll < odds.bounce + odds.snap) return Fate.Snap;
            return Fate.Stick;
        }

        /// <summary>
        /// Bounces off a wall or the ground and flies on, reflected about the surface and turned a
        /// little aside.
        /// </summary>
        void Ricochet(Hold hold)
        {
            // The normal is three-dimensional, with z as height; for the ground it is straight up.
            var normal = Facing(hold.wall, _ground, _height);

            var velocity = new Vector3(_groundVelocity.x, _groundVelocity.y, _heightVelocity);
            // Reflects as v - 2(v·n)n. Off the ground, (10, 0, -4) becomes (10, 0, 4), and times
            // 0.35 that is (3.5, 0, 1.4).
            var back = velocity - 2f * Vector3.Dot(velocity, normal) * normal;
            // Turned about the normal by at most 0.3 of bounceSpread, which is ±16.5 degrees at
            // the default.
            back = Quaternion.AngleAxis(UnityEngine.Random.Range(-bounceSpread, bounceSpread) * 0.3f, normal) * back
                 * bounceSpeed;

            _groundVelocity = new Vector2(back.x, back.y);
            _heightVelocity = back.z;

            // nudged off the face so the flight that starts from it is not inside it
            _ground += new Vector2(normal.x, normal.y) * 0.06f;
            _height = Mathf.Max(0f, _height + normal.z * 0.06f);

            // Damage is turned off, and _spent makes the next bounce fall.
            _spent = true;
            if (_damage != null) _damage.SetDamaging(false);
            SpawnSound(bounceSound, hold.surface, "Combat/Arrow/Bounce", true);
        }

        /// <summary>
        /// The outward normal of a volume hit at (<paramref name="ground"/>, <paramref name="height"/>),
        /// from which cells around the hit are open. Straight up for the ground.
        /// </summary>
        static Vector3 Facing(HeightVolume wall, Vector2 ground, float height)
        {
            // Probes eight points 0.1 around the hit, plus just above and below it, and sums the
            // directions that are open. A wall to the east leaves the west probes open, so the
            // normal points west.
            if (wall == null) return Vector3.forward;

            var pull = Vector3.zero;
            for (int i = 0; i < 8; i++)
            {
                var angle = i * Mathf.PI * 0.25f;
                var around = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * 0.1f;
                if (!wall.SolidAt(ground + around, height)) pull += new Vector3(around.x, around.y, 0f);
            }
            // Open above counts double (0.2) against open below (0.1), which tilts the normal
            // upward.
            if (!wall.SolidAt(ground, height + 0.1f)) pull += Vector3.forward * 0.1f * 2f;
            if (!wall.SolidAt(ground, height - 0.1f)) pull -= Vector3.forward * 0.1f;

            return pull.sqrMagnitude > 1e-06f ? pull.normalized : Vector3.forward;
        }

        void Glance(Vector2 surface, bool world = false)
        {
            // spinning off at an angle, back the way it came
            var toward = -_groundVelocity;
            // Back along the ground velocity, turned up to ±bounceSpread and kept at bounceSpeed
            // of the speed: from 20 it leaves at 7, before Drop's scatter.
            var off = (Vector2)(Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(-bounceSpread, bounceSpread))
                      * toward * bounceSpeed);
            SpawnSound(bounceSound, surface, "Combat/Arrow/Bounce", world);
            Drop(off);
        }

        void Snap(Hold hold, float depth)
        {
            SpawnSound(snapSound, hold.surface, "Combat/Arrow/Snap", hold.part == null && hold.shield == null);
            if (snapEffect != null) Destroy(Instantiate(snapEffect, hold.surface, Quaternion.identity), 10f);

            // the front stays in what it hit
            var from = UnityEngine.Random.Range(0.35f, 0.65f);
            // A stub is made only if some shaft shows between the cut and the surface. At depth
            // 0.6 the limit is 0.38, so a cut at 0.5 leaves no stub.
            if (from < 1f - depth - 0.02f)
            {
                // The clone runs its own Awake as it is instantiated. TakeOver then makes it fly
                // this arrow's flight, so Attach sticks it exactly here.
                var stub = Instantiate(this, transform.position, transform.rotation);
                stub.TakeOver(this);
                stub.Attach(hold, from, depth);
            }
            // and the back half falls
            Drop(-_groundVelocity * (bounceSpeed * 0.3f));
            Show(0f, from, out _);
        }

        /// <summary>
        /// Takes on <paramref name="from"/>'s flight, so this one can be stuck where it was.
        /// </summary>
        void TakeOver(Arrow from)
        {
            // Copies only what Attach and sorting need; damage, timers and the mask are the
            // clone's own.
            _visualRest = from._visualRest;
            _ground = from._ground;
            _height = from._height;
            _groundVelocity = from._groundVelocity;
            _heightVelocity = from._heightVelocity;
            _shooter = from._shooter;
            FromCrossbow = from.FromCrossbow;
            Current = State.Flying;
            _whizzed = false;
            if (_group != null && from._group != null)
            {
                _group.sortingLayerID = from._group.sortingLayerID;
                _group.sortingOrder = from._group.sortingOrder;
            }

            if (_sprite != null && from._sprite != null)
            {
                _sprite.sortingLayerID = from._sprite.sortingLayerID;
                _sprite.sortingOrder = from._sprite.sortingOrder;
            }
        }

        /// <summary>
        /// Plays an impact sound - the prefab's clip, or one from <paramref name="set"/>. A
        /// <paramref name="world"/> one is only played where somebody can hear it.
        /// </summary>
        void SpawnSound(UnityEngine.Audio.AudioResource sound, Vector2 at, string set = null, bool world = false)
        {
            // World sounds go through HearHere. Otherwise a server-judged game with ready sets
            // plays the set; then the prefab clip; then the set.
            if (world) { HearHere(sound, at, set); return; }
            if (set != null && CombatNet.ServerJudged && CombatSounds.Ready)
            {
                Audio.SoundSets.Play(set, at, 1f, soundRange, 1f, Audio.AudioBus.Combat);
                return;
            }
            if (sound != null)
            {
                Audio.AudioManager.SpawnSound(sound, at, true, soundRange, 1f, true, 0.9f, 1.1f,
                    1f, false, true, null, 1f, Audio.AudioBus.Combat, false, false);
                return;
            }

            // no clip on the prefab - fall back to the set
            if (set != null && CombatSounds.Ready)
                Audio.SoundSets.Play(set, at, 1f, soundRange, UnityEngine.Random.Range(0.92f, 1.08f), Audio.AudioBus.Combat);
        }

        void StickSound(Hold hold)
        {
            // a man or a shield sounds for itself
            if (!CombatSounds.Ready || hold.part != null || hold.shield != null) return;

            // Wood has its own set; every other wall uses the bounce set.
            var set = hold.wall == null ? "Combat/Arrow/Ground"
                    : hold.wall.material == Core.Enums.HitMaterial.Wood ? "Combat/Arrow/Wood"
                    : "Combat/Arrow/Bounce";
            HearHere(null, hold.surface, set);
        }

        /// <summary>
        /// Plays a world sound here and now, only where somebody is near enough to hear it.
        /// </summary>
        void HearHere(UnityEngine.Audio.AudioResource sound, Vector2 at, string set)
        {
            // A prefab clip always plays. A set plays only when sets are ready, the game is not
            // headless, and somebody can hear it within soundRange.
            if (sound != null)
            {
                Audio.AudioManager.SpawnSound(sound, at, true, soundRange, 1f, true, 0.9f, 1.1f,
                    1f, false, true, null, 1f, Audio.AudioBus.Combat, false, false);
                return;
            }

            // nothing on a headless server
            if (set == null || !CombatSounds.Ready || Core.Headless.Active || !Audio.SoundSets.Heard(at, soundRange)) return;
            var clip = Audio.SoundSets.Pick(set);
            if (clip != null)
                Audio.AudioManager.SpawnSound(clip, at, true, soundRange, 1f, false, 0.9f, 1.1f,
                    UnityEngine.Random.Range(0.92f, 1.08f) * UnityEngine.Random.Range(0.96f, 1.04f),
                    false, true, null, 1f, Audio.AudioBus.Combat, false, false);
        }

        void Stop()
        {
            Current = State.Stuck;
            _timeLeft = stuckLifetime;
            if (_body != null)
            {
                _body.linearVelocity = Vector2.zero;
                _body.angularVelocity = 0f;
                _body.simulated = false;
            }

            if (_damage != null) _damage.SetDamaging(false);
        }

        // ---- how deep it sinks ---------------------------------------------------------

        /// <summary>
        /// Shows only the part of the arrow from <paramref name="from"/> to <paramref name="to"/>
        /// along its length, by masking the rest. <paramref name="end"/> is where the shown part ends.
        /// </summary>
        bool Show(float from, float to, out Vector3 end)
        {
            // Without a sprite, end is the root position and false tells callers to place it some
            // other way.
            end = transform.position;
            if (_sprite == null || _sprite.sprite == null) return false;

            var t = _sprite.transform;
            // The arrow's up, the direction of its head, read in the sprite's own space, with
            // across at right angles to it.
            var toward = ((Vector2)t.InverseTransformDirection(transform.up)).normalized;
            var across = new Vector2(-toward.y, toward.x);

            // the sprite's extent along and across the arrow, off its four corners
            var image = _sprite.sprite.bounds;
            var min = float.MaxValue;
            var max = float.MinValue;
            float min_across = float.MaxValue;
            float max_across = float.MinValue;
            foreach (var c in new[]
            {
                new Vector2(image.min.x, image.min.y),
                new Vector2(image.max.x, image.min.y),
                new Vector2(image.min.x, image.max.y),
                new Vector2(image.max.x, image.max.y)
            })
            {
                min = Mathf.Min(min, Vector2.Dot(c, toward));
                max = Mathf.Max(max, Vector2.Dot(c, toward));
                min_across = Mathf.Min(min_across, Vector2.Dot(c, across));
                max_across = Mathf.Max(max_across, Vector2.Dot(c, across));
            }

            var length = max - min;
            // a little past either end when it is not cut there
            var from_local = from <= 0f ? min - 0.05f : min + Mathf.Clamp01(from) * length;
            var to_local = to >= 1f ? max + 0.05f : min + Mathf.Clamp01(to) * length;
            var middle_across = (min_across + max_across) * 0.5f;

            if (_mask == null)
            {
                var part = new GameObject("Hidden Part");
                part.transform.SetParent(t, false);
                _mask = part.AddComponent<SpriteMask>();
                _mask.sprite = Square();
            }

            _mask.enabled = true;
            // Centred between the two ends, turned so its y runs along the shaft, and 0.1 wider
            // than the sprite.
            _mask.transform.localPosition = toward * ((from_local + to_local) * 0.5f) + across * middle_across;
            _mask.transform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(toward.y, toward.x) * Mathf.Rad2Deg - 90f);
            _mask.transform.localScale = new Vector3((max_across - min_across) + 0.1f, Mathf.Max(0.001f, to_local - from_local), 1f);

            // The custom range covers only this sprite's own order, so the mask cuts nothing else.
            _mask.isCustomRangeActive = true;
            _mask.frontSortingLayerID = _sprite.sortingLayerID;
            _mask.backSortingLayerID = _sprite.sortingLayerID;
            _mask.frontSortingOrder = _sprite.sortingOrder;
            _mask.backSortingOrder = _sprite.sortingOrder - 1;
            _sprite.maskInteraction = SpriteMaskInteraction.VisibleInsideMask;
            // end is the unpadded cut point, so callers can set it exactly on a surface.
            end = t.TransformPoint(toward * (min + Mathf.Clamp01(to) * length) + across * middle_across);
            return true;
        }

        /// <summary>
        /// Where the tip of the uncut arrow is, in the world.
        /// </summary>
        public Vector2 Head
        {
            get
            {
                // Without a sprite, the root position stands in for the tip.
                if (_sprite == null || _sprite.sprite == null) return transform.position;
                var t = _sprite.transform;
                var toward = ((Vector2)t.InverseTransformDirection(transform.up)).normalized;
                var across = new Vector2(-toward.y, toward.x);
                var bounds = _sprite.sprite.bounds;
                var high = float.MinValue;
                var low_across = float.MaxValue;
                var high_across = float.MinValue;
                foreach (var c in new[]
                {
                    new Vector2(bounds.min.x, bounds.min.y), new Vector2(bounds.max.x, bounds.min.y),
                    new Vector2(bounds.min.x, bounds.max.y), new Vector2(bounds.max.x, bounds.max.y)
                })
                {
                    high = Mathf.Max(high, Vector2.Dot(c, toward));
                    low_across = Mathf.Min(low_across, Vector2.Dot(c, across));
                    high_across = Mathf.Max(high_across, Vector2.Dot(c, across));
                }
                // The far end along the shaft, centred across it.
                return t.TransformPoint(toward * high + across * ((low_across + high_across) * 0.5f));
            }
        }

        void ShowWhole()
        {
            if (_mask != null) _mask.enabled = false;
            if (_sprite != null) _sprite.maskInteraction = SpriteMaskInteraction.None;
        }

        static Sprite Square()
        {
            // A 4x4 white texture at 4 pixels per unit is one unit square, so the mask's scale
            // equals its size in the sprite's space.
            if (_square != null) return _square;
            var texture = new Texture2D(4, 4) { name = "Arrow Mask", hideFlags = HideFlags.HideAndDontSave };
            var pixels = new Color[16];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = Color.white;
            texture.SetPixels(pixels);
            texture.Apply();
            _square = Sprite.Create(texture, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f), 4f);
            _square.hideFlags = HideFlags.HideAndDontSave;
            return _square;
        }

        /// <summary>Where a level of the simulation is drawn - straight up off the ground.</summary>
        static Vector3 Drawn(Vector2 ground, float height, float z) => new Vector3(ground.x, ground.y + height, z);

        /// <summary>
        /// Raises the drawn arrow <paramref name="height"/> above where it stands, sorting it as a
        /// group when <paramref name="grouped"/>.
        /// </summary>
        void Lift(float height, bool grouped)
        {
            // The group sorts it only when grouped and there is a visual. The visual is reset to
            // rest and then raised by height in world up.
            if (_group != null) _group.enabled = grouped && _visual != null;
            if (_visual == null) return;
            _visual.localPosition = _visualRest;
            _visual.position += Vector3.up * height;
        }

        /// <summary>
        /// Sorts it like its shooter, so it is drawn where he is.
        /// </summary>
        void SortLike(Character shooter)
        {
            if (_group == null) return;

            // Takes the sorting of the shooter's nearest SortingGroup, so a fresh arrow draws at
            // his depth.
            var neighbour = shooter != null ? shooter.GetComponentInParent<SortingGroup>() : null;
            if (neighbour != null)
            {
                _group.sortingLayerID = neighbour.sortingLayerID;
                _group.sortingOrder = neighbour.sortingOrder;
                return;
            }

            // nobody fired it - keep its own layer
            if (_sprite != null)
            {
                _group.sortingLayerID = _sprite.sortingLayerID;
                // Without a shooter, it keeps the sprite's layer at order 0.
                _group.sortingOrder = 0;
            }
        }

        void Face(Vector2 direction)
        {
            // Near-zero directions are ignored, so a stalled arrow keeps its last facing.
            if (direction.sqrMagnitude < 0.0001f) return;
            var angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
            transform.rotation = Quaternion.Euler(0f, 0f, angle - 90f);   // arrowhead at +Y, per the sprite
        }

        [Header("Flight")]
        [Tooltip("How quickly the air bleeds its speed off.")]
        public float drag = 0.4f;
        [Tooltip("How hard it comes down, in height per second per second. The shot is aimed to allow for it, so a heavier arrow arcs higher rather than falling short.")]
        public float gravity = 2.5f;
        [Tooltip("Steepest it will be loosed upward to reach something far off, degrees. Past it the shot falls short.")]
        [Range(5f, 60f)]
        public float maxArcAngle = 30f;
        [Tooltip("How finely the flight is checked against walls and trunks. Smaller never skips a thin wall.")]
        [Min(0.02f)]
        public float sampleStep = 0.08f;
        [Tooltip("Loosed from up on a walkway: how far from the archer a palisade, a rail, a fence is shot over rather than hit.")]
        [Min(0f)]
        public float clearsFenceWithin = 1.5f;
        [Tooltip("Extra body thickness an arrow counts as a hit, on top of the part's own.")]
        public float depthSlack = 0.05f;

        [Header("Impact")]
        [Tooltip("How much of the arrow sinks in when it sticks, as a fraction of its length: the first at a crawl, the second at Full Depth Speed. Each surface scales it by its own depth.")]
        public Vector2 embedRange = new Vector2(0.15f, 0.6f);
        [Tooltip("Speed it hits at to sink in as far as it goes. A weak draw only just gets its head in.")]
        [Min(0.1f)]
        public float fullDepthSpeed = 14f;
        [Tooltip("Speed it hits at to deal exactly its set damage. Slower hurts less, faster - a crossbow - hurts more.")]
        [Min(0.1f)]
        public float fullDamageSpeed = 46f;
        [Tooltip("How much the depth varies from one arrow to the next, either way.")]
        [Range(0f, 0.3f)]
        public float depthJitter = 0.05f;
        [Tooltip("How far past the surface the stub is pushed in, so it sits in what it hit rather than on it. Three pixels or so.")]
        [Min(0f)]
        public float sink = 0.1f;
        [Tooltip("How each surface takes an arrow. Whatever is left after bouncing and breaking, it sticks.")]
        public SurfaceOdds[] surfaces =
        {
            new SurfaceOdds { material = Core.Enums.HitMaterial.Flesh, bounce = 0f, snap = 0.05f, depth = 1f },
            new SurfaceOdds { material = Core.Enums.HitMaterial.Wood, bounce = 0.04f, snap = 0.1f, depth = 0.7f },
            new SurfaceOdds { material = Core.Enums.HitMaterial.Metal, bounce = 0.25f, snap = 0.2f, depth = 0.25f },
            new SurfaceOdds { material = Core.Enums.HitMaterial.Stone, bounce = 0.15f, snap = 0.35f, depth = 0.3f },
        };
        [Tooltip("The ground's odds - earth mostly takes it.")]
        public SurfaceOdds ground = new SurfaceOdds { bounce = 0.03f, snap = 0.1f, depth = 0.8f };
        [Tooltip("Fraction of its speed a glancing arrow keeps.")]
        [Range(0f, 1f)]
        public float bounceSpeed = 0.35f;
        [Tooltip("How far off straight back a glancing arrow can fly, degrees.")]
        [Range(0f, 90f)]
        public float bounceSpread = 55f;
        [Tooltip("How far those sounds carry.")]
        public float soundRange = 10f;

        [Header("Lifetime")]
        [Tooltip("Seconds in the air before it gives up and clears itself away.")]
        public float flightLifetime = 6f;
        [Tooltip("Seconds it stays stuck in whatever it hit. 0 = forever.")]
        public float stuckLifetime = 10f;
        [Tooltip("Seconds a dropped one lies about before it clears itself away. 0 = forever.")]
        public float droppedLifetime = 20f;

        [Header("Dropped")]
        [Tooltip("How far a let-go arrow scatters from the hand.")]
        public float dropSpeed = 1.6f;
        [Tooltip("How fast it turns as it goes down, degrees per second.")]
        public float dropSpin = 220f;
        [Tooltip("How quickly it slides to a stop once it is down.")]
        public float dropDrag = 6f;
        [Tooltip("Fraction of its speed it keeps when a guard knocks it away.")]
        [Range(0f, 1f)]
        public float deflectSpeed = 0.3f;
        [Tooltip("Turn to face the way it is travelling. Off = it keeps the angle it was loosed at.")]
        public bool faceTravel = true;
        [Tooltip("How close it has to pass to be heard going by - by the player, and by anybody else.")]
        public float whizzRange = 1.4f;

        /// <summary>
        /// Stays at one until Awake reads the real scale.
        /// </summary>
        Vector3 _madeScale = Vector3.one;

        [Header("Shadow")]
        [Tooltip("How dark its shadow is right under it, fading as it climbs.")]
        [Range(0f, 1f)]
        public float shadowStrength = 0.35f;
        [Tooltip("Height at which the shadow has faded to almost nothing.")]
        [Min(0.1f)]
        public float shadowFadeHeight = 4f;

        /// <summary>
        /// Renderers that Seen hid, so only those are shown again.
        /// </summary>
        readonly List<Renderer> _hidden = new List<Renderer>();

        /// <summary>
        /// Shared by every arrow. Touches copies what it needs out of it before returning, so later
        /// linecasts may overwrite it.
        /// </summary>
        static readonly RaycastHit2D[] Hits = new RaycastHit2D[16];
        /// <summary>
        /// One shared empty result for a step that crosses nothing.
        /// </summary>
        static readonly Touch[] NoTouch = new Touch[0];
    }
}
