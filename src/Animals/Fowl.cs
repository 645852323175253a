/*
 * Runs one chicken, duck or goose as a Unity component. Make fills in breed, flock, look and a
 * seeded random source, and then Build adds the sprites, trigger collider and Breakable. Each
 * frame TimedUpdate samples water depth and fires any delayed startle or answer. On a timer it
 * calls Think, which picks a Doing state and usually a goal through Go. Steer turns that goal or a
 * flight into velocity, Move tries the step against Allowed, and Animate chooses a clip and draws
 * it. FowlFlock shares threats, members, roost, nest and trips with every bird, and a client
 * puppet replaces all of this with PuppetFrame.
 */
using System;
using System.Collections.Generic;
using Core;
using Environment;
using Player;
using Net.Items;
using Net.Npcs;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using World;

namespace Animals
{
    // A chicken or a duck. One script covers both: the breed is data.
    //
    // It wanders, and it runs.
    //
    // They eat by the day, lay an egg the player can take, and roost when the flock does.
    public class Fowl : MonoBehaviour, ISimLodBody
    {
        /// <summary>
        /// Holds every enabled fowl. OnEnable adds the bird and OnDisable removes it, and Destroy
        /// also runs OnDisable.
        /// </summary>
        public static readonly List<Fowl> Live = new List<Fowl>();

        // The puppet taken over in MP (a client). Owns what the Fowl would: where it is, which way it
        // looks, and what it is doing. Egg-laying, the roost and pecking stay the host's business.
        AnimalPuppet _puppet;

        public bool IsPuppet => _puppet != null;
        /// <summary>
        /// The Doing index is sent as a byte, and PuppetFrame reads it back, clamped to Look.
        /// </summary>
        public byte NetDoing => (byte)_doing;
        /// <summary>
        /// Converts ground velocity back to screen space, so its y is multiplied by Squash.
        /// </summary>
        public Vector2 NetVelocity => Screen(_v);
        public float NetYaw => _yaw;
        public bool NetFleeing => _doing == Doing.Flee;
        /// <summary>
        /// Lay counts as lying because the hen sits on the nest while laying.
        /// </summary>
        public bool NetLying => _doing == Doing.Roost || _doing == Doing.Lay;
        public bool NetInWater => InWater;

        /// <summary>
        /// Clearing Lod stops dormancy checks from applying, and a pending startle is dropped.
        /// Breakable health is made infinite, and death comes through NetKilled calling Die
        /// instead.
        /// </summary>
        public void BecomePuppet(AnimalPuppet puppet)
        {
            _puppet = puppet;
            Lod = null;
            _startleAt = -1f;
            if (_breaks != null) _breaks.health = float.PositiveInfinity;
        }

        /// <summary>
        /// Only reads transform.position and never moves it. dt is capped at 0.05 s as in
        /// TimedUpdate. A pose is applied only while the puppet has one. Has(8) sets depth to 0.17,
        /// above SwimDepth, so InWater holds for breeds that swim. The received yaw is taken only
        /// when speed is under 0.02; otherwise Animate turns the bird toward its velocity.
        /// </summary>
        void PuppetFrame()
        {
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            At = Ground(transform.position);
            if (_puppet.Has)
            {
                AnimalPose p = _puppet.Pose;
                _v = Ground(p.Velocity);
                _depth = p.Has(8) ? 0.17f : 0f;
                // Clamping to Look, the last enum member, keeps an out-of-range byte from becoming
                // an undefined state.
                Become((Doing)Mathf.Min(p.Doing, (byte)Doing.Look));
                _puppet.First = false;
                if (_v.sqrMagnitude < 0.0004f) _yaw = p.Yaw;
            }
            Chatter(dt);
            Animate(dt);
        }

        /// <summary>
        /// Acts only on a change of state and plays that state's starting cue. Crow gets a clip and
        /// a sound, Hiss gets a sound and Preen gets a clip. Any other state just sets _doing, and
        /// Animate picks its clip.
        /// </summary>
        void Become(Doing want)
        {
            if (want == _doing) return;
            switch (want)
            {
                case Doing.Crow: Play("crow", true); Sound(Sounds()?.crow, 1f); break;
                case Doing.Hiss: Sound(Sounds()?.hiss, 0.7f); break;
                case Doing.Preen: Play("preen", true); break;
            }
            _doing = want;
        }

        public void NetStruck() => Sound(Sounds()?.flap, 0.6f);
        public void NetKilled(Vector2 way) => Die(way);

        /// <summary>
        /// Undoes the vertical squash: screen (1, 0.4) becomes ground (1, 1), and Screen maps it
        /// back.
        /// </summary>
        public static Vector2 Ground(Vector3 screen) => new Vector2(screen.x, screen.y / Squash);
        public static Vector3 Screen(Vector2 ground) => new Vector3(ground.x, ground.y * Squash, 0f);

        // Where it is, on the ground the game reads, written once a frame.
        public Vector2 At { get; private set; }

        /// <summary>
        /// Water depth under the bird, refreshed every 0.15 s by the _depthIn countdown rather than
        /// every frame.
        /// </summary>
        float _depth;
        float _depthIn;

        // Whether it is deep enough to swim.
        public bool InWater { get { return _depth > SwimDepth && breed.swims; } }

        /// <summary>
        /// Passes the kind's name, !male, male, false, and whether an egg is still due today
        /// (_layHour set) or being laid now.
        /// </summary>
        public Drops.Body DropBody =>
            new Drops.Body(breed.kind.ToString(), !breed.male, breed.male, false, _layHour >= 0f || _doing == Doing.Lay);
        #region Breed
        // Which fowl this is. Set when it is made.
        [NonSerialized] public FowlBreed breed;
        // The flock it belongs to, and the look it wears.
        [NonSerialized] public FowlFlock flock;
        [NonSerialized] public string look;
        /// <summary>
        /// Pecking order among hens: after a peck, a hen shoos the first nearby hen of lower rank.
        /// </summary>
        [NonSerialized] public int rank;
        #endregion

        #region Look
        /// <summary>
        /// Vertical scale from ground to screen. It also serves as the small-breed height, the
        /// length of a shoo step and a short stand time.
        /// </summary>
        public const float Squash = 0.4f;
        /// <summary>
        /// One pixel at 32 pixels per unit, the same scale Shadow uses for its sprites.
        /// </summary>
        const float Pixel = .03125f;
        const float SwimDepth = 0.12f;
        FowlArt _art;
        SpriteRenderer _body;
        SpriteRenderer _shadow;
        #endregion

        #region State
        Breakable _breaks;
        System.Random _roll;
        Doing _doing = Doing.Stand;
        /// <summary>
        /// Time.time deadline for the current timed state: flee, look, crow or hiss.
        /// </summary>
        float _until;
        /// <summary>
        /// Countdown to the next Think call. Setting it to 0 makes the next frame think.
        /// </summary>
        float _thinkIn;
        /// <summary>
        /// Time at which a delayed startle fires. A value of -1 means none is pending.
        /// </summary>
        float _startleAt = -1f;
        Vector2 _startleFrom;
        bool _startleRun;
        float _fleeTurn;
        /// <summary>
        /// Time at which a queued answer call plays. A value of -1 means none is queued.
        /// </summary>
        float _answerAt = -1f;
        string _answer;

        /// <summary>
        /// The default value means no errand. Think checks Busy before following it.
        /// </summary>
        AnimalErrand _errand;
        public AnimalErrand Errand => _errand;

        // A body is put somewhere. It stays until the errand says it is done.
        public void Visit(Vector2 at, float seconds, bool sit = false)
        {
            // A running Hold is never replaced by a Visit, but Hold itself always replaces
            // whatever errand is running.
            if (_errand.What == AnimalErrand.Kind.Hold) return;
            _errand = AnimalErrand.VisitTo(Ground(at), seconds, sit);
            _thinkIn = 0f;
        }

        // Without walking.
        public void Hold(float seconds)
        {
            // Stops at once: the goal is dropped and the bird stands idle for the hold.
            _errand = AnimalErrand.HoldFor(seconds);
            _hasGoal = false;
            _doing = Doing.Stand;
            Play("idle");
            _thinkIn = 0f;
        }

        public void LetGo()
        {
            // Clears the errand and makes the next frame think again.
            _errand = default;
            _thinkIn = 0f;
        }

        // One step of the errand. Returns false when the errand ran out, so the body is back
        // asking for the choice it had.
        bool DoErrand()
        {
            // Asks the errand for its next step, with 0.08 as the arrival tolerance around At. Go
            // and Hurry both walk at the same speed here. Stand waits 0.4 s, and Eat starts
            // feeding unless a feeding clip is already playing. Sit settles on the spot. Any other
            // step clears the errand and returns false, so Think falls through to its usual
            // choices.
            switch (_errand.Next(At, 0.08f, out Vector2 to))
            {
                case AnimalErrand.Step.Go:
                case AnimalErrand.Step.Hurry:
                    Go(to);
                    _doing = Doing.Walk;
                    return true;
                case AnimalErrand.Step.Stand:
                    _hasGoal = false;
                    _doing = Doing.Stand;
                    _until = Time.time + Squash;
                    return true;
                case AnimalErrand.Step.Eat:
                    if (_doing != Doing.Feed || _oneShot == null) Feed();
                    return true;
                case AnimalErrand.Step.Sit:
                    _hasGoal = false;
                    if (_doing != Doing.Roost) { _doing = Doing.Roost; Play("sit", false); }
                    return true;
            }
            _errand = default;
            return false;
        }

        /// <summary>
        /// Build reads breed, look and _roll, so it must run after they are set. Every later _roll
        /// draw for this bird comes from the given seed. The object is parented under the flock
        /// while keeping its world position.
        /// </summary>
        public static Fowl Make(FowlFlock flock, FowlKind kind, string look, Vector3 at, int seed)
        {
            FowlBreed breed = FowlBreed.Of(kind);
            GameObject go = new GameObject($"{kind} ({look})");
            go.transform.SetParent(flock.transform, worldPositionStays: true);
            go.transform.position = at;
            Fowl fowl = go.AddComponent<Fowl>();
            fowl.breed = breed; fowl.flock = flock; fowl.look = look; fowl._roll = new System.Random(seed);
            fowl.Build();
            return fowl;
        }

        void Build()
        {
            // An unknown look is replaced by the sheet's first look. If the art is missing,
            // TimedUpdate returns early every frame and the bird stays still.
            _art = FowlArt.Of(breed.sheet, nameof(Fowl));
            if (_art != null && System.Array.IndexOf(_art.looks, look) < 0 && _art.looks.Length > 0)
                look = _art.looks[0];

            // A SortingGroup makes body and shadow sort as one object. The shadow then sits below
            // the body at order -1.
            gameObject.AddComponent<SortingGroup>().sortingLayerName = "Default";
            GameObject bodyGo = new GameObject("Body");
            bodyGo.transform.SetParent(transform, false);
            _body = bodyGo.AddComponent<SpriteRenderer>();
            GameObject shadowGo = new GameObject("Shadow");
            shadowGo.transform.SetParent(transform, false);
            _shadow = shadowGo.AddComponent<SpriteRenderer>();
            // Geese and ganders are big: they get a 13x4 shadow instead of 9x3 and a height of 0.7
            // instead of 0.4.
            bool big = breed.kind == FowlKind.Goose || breed.kind == FowlKind.Gander;
            _shadow.sprite = Shadow(big ? 13 : 9,
                big ? 4 : 3);
            _shadow.sortingOrder = -1;

            float tall = big ? 0.7f : Squash;
            BoxCollider2D box = gameObject.AddComponent<BoxCollider2D>();
            box.isTrigger = true;
            // For a small bird with height 0.4, the box is 0.32 by 0.3 and raised 0.14.
            box.size = new Vector2(tall * 0.8f, tall * 0.75f);
            box.offset = new Vector2(0f, tall * 0.35f);
            _breaks = gameObject.AddComponent<Breakable>();
            _breaks.health = 1f;
            _breaks.material = Core.Enums.HitMaterial.Flesh;
            _breaks.tall = tall;
            // When the Breakable breaks, its hit direction goes to Die.
            _breaks.Broke += (_, way) => Die(way);

            At = Ground(transform.position);
            // Random facing, first think within 0.5 s, first chatter after 0.5 to 1.5 times the
            // breed's chatter interval, and a start frame up to 8. Together these keep a new flock
            // from moving in step.
            _yaw = (float)_roll.NextDouble() * Mathf.PI * 2f;
            _thinkIn = (float)_roll.NextDouble() * 0.5f;
            _chatterIn = breed.chatter * (0.5f + (float)_roll.NextDouble());
            Play("idle");
            _frame = (float)_roll.NextDouble() * 8f;
        }
        #endregion

        #region State
        public Player.SimLod Lod { get; set; }
        // Fleeing, hissing or about to be startled keeps it from being shed.
        public bool LodEngaged { get { return _doing == Doing.Flee || _doing == Doing.Hiss || _startleAt >= 0f; } }
        public float LodReach { get { return 0f; } }
        #endregion

        #region Unity
        void OnEnable() => Live.Add(this);
        void OnDisable() => Live.Remove(this);

        /// <summary>
        /// Runs the frame inside a timing scope named after the class.
        /// </summary>
        void Update()
        {
            using (BuildTimes.Time(nameof(Fowl))) TimedUpdate();
        }

        void TimedUpdate()
        {
            // Order matters here. Checks come first: missing setup, then puppet, then dormancy.
            // Then come water sampling, delayed reactions, thinking, steering, sound and drawing.
            // A dormant bird skips everything, including the update of At.
            if (breed == null || _art == null) return;
            if (_puppet != null) { PuppetFrame(); return; }
            if (Lod != null && Lod.Dormant) return;
            // Capping dt at 0.05 s keeps one long frame from moving the bird too far at once.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            if (Headless.Active)
            {
                // Headless: a calm fowl updates every other frame, with the time it owes.
                _owed += Time.deltaTime;
                // Splits calm birds by the parity of their id hash: on frame 10 an even hash runs
                // and an odd one skips, and on frame 11 the reverse. Time skipped accumulates in
                // _owed and is spent next run, capped at 0.1 s.
                if (!LodEngaged && ((Time.frameCount + (GetEntityId().GetHashCode() & 1)) & 1) != 0) return;
                dt = Mathf.Min(_owed, 0.1f); _owed = 0f;
            }
            At = Ground(transform.position);

            // Sampled, not read per frame.
            if ((_depthIn -= dt) <= 0f)
            {
                _depthIn = 0.15f;
                // Depth is 0 when no water areas exist, so the depth lookup is skipped.
                _depth = WaterArea.All.Count > 0 ? WaterArea.DepthAt(transform.position) : 0f;
            }

            // A chicken reacts a beat after it could have seen you.
            if (_startleAt >= 0f && Time.time >= _startleAt)
            {
                _startleAt = -1f;
                if (_doing != Doing.Flee && _doing != Doing.Hiss)
                {
                    if (_startleRun) Flee(_startleFrom, false);
                    else
                    {
                        // Noticed it, not enough to break for it.
                        _doing = Doing.Look; _hasGoal = false;
                        _until = Time.time + 2f + (float)_roll.NextDouble() * 2f;
                    }
                }
            }

            // A queued answer is cleared when it comes due, but it plays only if the bird is
            // standing, feeding, roosting or looking.
            if (_answerAt >= 0f && Time.time >= _answerAt)
            {
                _answerAt = -1f;
                if (_doing == Doing.Stand || _doing == Doing.Feed
                    || _doing == Doing.Roost || _doing == Doing.Look) Call(_answer);
            }

            if ((_thinkIn -= dt) <= 0f)
            {
                // Unseen fowl think less often.
                _thinkIn = _body.isVisible ? 0.25f + (float)_roll.NextDouble() * 0.2f : 0.6f;
                Think();
            }

            Steer(dt);
            if (!Headless.Active) Chatter(dt);
            Animate(dt);

            // Keeps the Breakable's ground point on the bird's current position.
            _breaks.ground = transform.position;
        }

        /// <summary>
        /// Checks its options by priority and returns at the first that applies. The order is:
        /// flight, a crow or hiss hold, threats, looking, the errand, roosting, laying, crowing,
        /// trips, straying, and finally Choose.
        /// </summary>
        void Think()
        {
            if (_doing == Doing.Flee)
            {
                // While a threat is still close, it keeps running from it.
                if (flock.Worst(this, out FowlFlock.Threat on, out float rowing) && rowing > -breed.fear * 0.9f)
                {
                    _from = on.at;
                    _until = Mathf.Max(_until, Time.time + 0.6f);
                }
                if (Time.time < _until) return;
            }
            // Crow and hiss hold until _until, which Ended sets to 0 once their clip finishes.
            if ((_doing == Doing.Crow || _doing == Doing.Hiss) && Time.time < _until) return;

            if (flock.Worst(this, out FowlFlock.Threat threat, out float toward))
            {
                if (toward > 0f)
                {
                    // A gander stands his ground against a threat the flock does not know yet, and hisses.
                    if (breed.kind == FowlKind.Gander && toward < breed.fear * 0.75f && !threat.known)
                    {
                        _doing = Doing.Hiss; _until = Time.time + 2f + (float)_roll.NextDouble() * 2f;
                        Go(threat.at + (At - threat.at).normalized * 0.8f);
                        Sound(Sounds()?.hiss, 0.7f);
                        return;
                    }
                    Flee(threat.at, raise: true);
                    return;
                }
                // A score between -0.7 fear and 0 from an unknown threat makes a standing, walking
                // or feeding bird stop and look for 1.5 s, and a cock clucks.
                if (toward > -breed.fear * 0.7f
                    && (_doing == Doing.Stand || _doing == Doing.Walk || _doing == Doing.Feed)
                    && !threat.known)
                {
                    // Something is there, and it is not a threat yet: a chicken stops what it was
                    // doing to have a look.
                    if (_doing != Doing.Look)
                    {
                        _doing = Doing.Look; _hasGoal = false; _until = Time.time + 1.5f;
                        Play("idle");
                        if (breed.kind == FowlKind.Cock) Sound(Sounds()?.cluck, 0.6f);
                    }
                    return;
                }
            }

            if (_doing == Doing.Look && Time.time < _until) return;

            // Falls through when there is no errand or when DoErrand reports that the errand has
            // ended.
            if (_errand.Busy && DoErrand()) return;

            if (FowlFlock.Roosting) { Roost(); return; }
            // Leaving the roost, the bird stands, and a cock crows.
            if (_doing == Doing.Roost) { _doing = Doing.Stand; if (breed.kind == FowlKind.Cock) Crow(); }

            // Lay is already in progress when _doing is Lay, otherwise Laying may start it.
            if (_doing == Doing.Lay || Laying()) return;
            if (breed.kind == FowlKind.Cock && Crowing()) return;

            if (flock.tripping)
            {
                // The leader heads for the trip target. Each other bird aims 1.4 times its spacing
                // behind the bird ahead: opposite that bird's velocity, or along the line back to
                // itself when the bird ahead moves slower than 0.1. With no bird ahead, the trip
                // is skipped.
                if (flock.leader == this) { Go(flock.tripTo); _doing = Doing.Walk; return; }
                Fowl ahead = flock.Ahead(this);
                if (ahead != null)
                {
                    Vector2 heading = ahead._v.sqrMagnitude > .01f ? -ahead._v.normalized : (At - ahead.At).normalized;
                    Go(ahead.At + heading * (breed.space * 1.4f));
                    _doing = Doing.Walk;
                    return;
                }
            }

            // Strayed too far from the flock: back toward the middle.
            Vector2 middle = flock.Middle(this);
            // With near 2 and a bird 4 away, the goal is the halfway point plus up to 0.6 of
            // random offset. A feeding bird is left to finish.
            if (Vector2.Distance(At, middle) > breed.near && _doing != Doing.Feed)
            {
                Go(Vector2.Lerp(At, middle, 0.5f)
                    + UnityEngine.Random.insideUnitCircle * breed.near * 0.3f);
                _doing = Doing.Walk;
                return;
            }

            // Keeps an unfinished walk, and keeps a feeding or preening clip playing until it
            // ends.
            if (_doing == Doing.Walk && _hasGoal) return;
            if ((_doing == Doing.Feed || _doing == Doing.Preen) && _oneShot != null) return;
            Choose();
        }

        /// <summary>
        /// The roll is drawn before the repeat check, so every call uses one. Feeding birds spend
        /// remaining repeats first. Otherwise there is a 50% chance to feed with 1 to 4 repeats and
        /// 32% to walk to a feed spot. Preening takes 8% when the art has it, and the rest stands
        /// idle. A roll of 0.85 stands when no preen clip exists.
        /// </summary>
        void Choose()
        {
            float pick = (float)_roll.NextDouble();
            if (_doing == Doing.Feed && _reps > 0) { _reps--; Feed(); return; }
            if (pick < 0.5f)
            {
                _reps = 1 + _roll.Next(4);
                Feed();
                return;
            }
            if (pick < 0.82f)
            {
                Go(flock.FeedSpot(this));
                _doing = Doing.Walk;
                return;
            }
            if (pick < 0.9f && _art.Has("preen")) { _doing = Doing.Preen; Play("preen", true); return; }
            _doing = Doing.Stand;
            _hasGoal = false;
            Play("idle");
        }

        void Feed()
        {
            _doing = Doing.Feed;
            _hasGoal = false;
            // Picks a random clip from the breed's food list. In water, it picks upend half the
            // time when the art has it, and swim otherwise. Playing it once keeps Animate from
            // replacing it before it ends.
            string clip = breed.food[_roll.Next(breed.food.Length)];
            if (InWater)
                clip = _art.Has("upend") && _roll.NextDouble() < 0.5 ? "upend" : "swim";
            Play(clip, once: true);
        }

        /// <summary>
        /// Called by Animate when a one-shot clip plays out, with the requested clip name.
        /// </summary>
        void Ended(string clip)
        {
            // A chicken picking about now and then says so, so a flock of them feeding out of
            // sight is not silent.
            if (clip == "scratch" && _roll.NextDouble() < 0.15)
            {
                // On 15% of finished scratches, nearby flock members hear a call and the bird
                // clucks.
                flock.Call(this, At);
                Sound(Sounds()?.cluck, 0.5f);
            }

            if (breed.kind == FowlKind.Hen && clip == "peck")
            {
                // After a peck, the first lower-ranked hen within 0.32 is shooed, and only that
                // one.
                foreach (Fowl other in flock.members)
                    if (other && other != this && other.breed.kind == FowlKind.Hen
                        && other.rank < rank && Vector2.Distance(other.At, At) < 0.32f)
                    { other.Shoo(At); break; }
            }

            // Ends the crow or hiss hold as soon as its clip finishes, ahead of the 4 s or 2 to 4
            // s deadline.
            if (_doing == Doing.Crow || _doing == Doing.Hiss) _until = 0f;
        }

        /// <summary>
        /// Ignored while fleeing or roosting. Otherwise it walks 0.4 straight away from the given
        /// point. If that point is the bird's own position, the goal is its current spot.
        /// </summary>
        public void Shoo(Vector2 from)
        {
            if (_doing == Doing.Flee || _doing == Doing.Roost) return;
            Go(At + (At - from).normalized * Squash);
            _doing = Doing.Walk;
        }

        /// <summary>
        /// Each call pushes the end of the flight to 1 to 2 s from now and re-aims it. Only a fresh
        /// flight sets a random swerve of up to 50 degrees, may flap (45% for hens and cocks),
        /// cries by kind, and raises the alarm. Clearing _sitUntil also drops laying, since
        /// _layHour was already used up, so no egg comes that day.
        /// </summary>
        void Flee(Vector2 from, bool raise)
        {
            bool fresh = _doing != Doing.Flee;
            _doing = Doing.Flee;
            _from = from;
            _hasGoal = false;
            _sitUntil = -1f; // interrupted: it goes back to roaming rather than snapping back to its nest
            _until = Time.time + 1f + (float)_roll.NextDouble() * 1f;
            if (fresh)
            {
                // Irregular, not the same every run.
                _fleeTurn = ((float)_roll.NextDouble() * 2f - 1f) * 50f;
                if ((breed.kind == FowlKind.Hen || breed.kind == FowlKind.Cock)
                    && _roll.NextDouble() < 0.45)
                    Play("flap", once: true);
                Sound(breed.kind == FowlKind.Hen || breed.kind == FowlKind.Cock
                    ? Sounds()?.cluck : breed.kind == FowlKind.Duck || breed.kind == FowlKind.Drake
                    ? Sounds()?.quack : Sounds()?.honk, 0.8f);
                if (raise) flock.Alarm(from, this);
            }
        }

        // Each member gets its own place on a spiral around the roost, so they do not crowd one spot.
        void Roost()
        {
            // The 2.4 radian turn per member and the square-root radius fill a disc without
            // overlap. Member 0 sits 0.53 spacing out at angle 0, and member 3 sits 1.4 spacing
            // out at 7.2 radians. A bird not in the list takes index 0. Within 0.12 of its spot it
            // sits.
            int index = Mathf.Max(0, flock.members.IndexOf(this));
            float angle = index * 2.4f;
            float lay = breed.space * 0.75f * Mathf.Sqrt(index + 0.5f);
            Vector2 to = flock.Roost + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * lay;
            if (Vector2.Distance(At, to) > SwimDepth) { Go(to); _doing = Doing.Walk; return; }
            _hasGoal = false;
            if (_doing != Doing.Roost) { _doing = Doing.Roost; Play("sit", false); }
        }
        #endregion

        /// <summary>
        /// Seconds spent blocked. It shrinks on each allowed step, and Stuck reports more than 2 s.
        /// </summary>
        float _stuck;
        float _chatterIn;
        /// <summary>
        /// Ground-space velocity. Steer eases it toward its target speed and Move applies it.
        /// </summary>
        Vector2 _v;          // what the body aims at
        Vector2 _goal;
        Vector2 _from;       // threat
        bool _hasGoal;
        int _reps;
        FowlArt.Clip _clip;
        float _frame;
        bool _ended;         // the one-shot clip has played out, so it is not played over
        string _oneShot;
        float _yaw;
        int _heading;
        float _owed;
        /// <summary>
        /// Countdown in units of 0.3 per Crowing call. It starts at 0, so a cock may crow on its
        /// first chance.
        /// </summary>
        float _crowIn;
        int _day = -1;
        /// <summary>
        /// Hour at which today's egg is due. A value of -1 means none is due or it has already
        /// started.
        /// </summary>
        float _layHour = -1f;
        /// <summary>
        /// Time when the hen finishes sitting on the nest. A value of -1 means she has not sat down
        /// yet.
        /// </summary>
        float _sitUntil = -1f;
        /// <summary>
        /// Cache of what was last drawn, so Animate fetches a new sprite only when one of its
        /// inputs changes or a second has passed.
        /// </summary>
        Sprite _drawnSprite;
        int _drawnFrame = -1;
        int _drawnHeading = -1;
        FowlArt.Clip _drawnClip;
        bool _drawnSeen;
        float _drawnAgain;
        bool _shadowShown = true;
        /// <summary>
        /// NaN makes the first frame always count as moved, so the sprites snap at once.
        /// </summary>
        Vector3 _drawnAt = new Vector3(float.NaN, float.NaN, float.NaN);

        /// <summary>
        /// Step angles in degrees, tried in order: straight ahead, then alternating sides further
        /// and further aside.
        /// </summary>
        static readonly float[] Tries = { 0f, 25f, -25f, 50f, -50f, 80f, -80f, 120f, -120f };
        /// <summary>
        /// Shadow sprites are shared by all birds, keyed by width × 100 + height, so 13x4 is 1304.
        /// </summary>
        static readonly Dictionary<int, Sprite> Shadows = new Dictionary<int, Sprite>();

        public bool Stuck => _stuck > 2f;
        public void Face(float yaw) { _yaw = yaw; }
        #region Predators
        /// <summary>
        /// Ignored while fleeing. A pending look-only startle is not replaced by another look-only
        /// one, but a running startle replaces any pending startle.
        /// </summary>
        public void Startle(Vector2 from, float after, bool run)
        {
            if (_doing == Doing.Flee || (_startleAt >= 0f && !run)) return;
            _startleAt = Time.time + after;
            _startleFrom = from;
            _startleRun = run;
        }
        #endregion

        // Heard something: goes over to it.
        public void Hear(Vector2 at)
        {
            // Busy states ignore sounds. Otherwise the bird walks to a random point within its
            // spacing of the sound.
            if (_doing == Doing.Flee || _doing == Doing.Roost || _doing == Doing.Crow || _doing == Doing.Hiss
                || _doing == Doing.Lay) return;
            Go(at + UnityEngine.Random.insideUnitCircle * breed.space); _doing = Doing.Walk; _reps = 2;
        }

        public void AnswerLater(string clip, float after)
        {
            // The first request wins. Later ones are ignored until the queued answer fires.
            if (_answerAt < 0f)
            {
                _answerAt = Time.time + after;
                _answer = clip;
            }
        }

        #region Eggs and crowing
        /// <summary>
        /// Rolls once per game day: with lays 0.6, a roll under 0.6 sets an hour between 7 and 12.
        /// Once that hour passes and the flock has room, the hour is used up and the bird heads for
        /// its nest in the Lay state. Without room it stays pending for later checks that day. It
        /// returns false when there is no clock, the breed doesn't lay, or the keepers keep eggs.
        /// </summary>
        bool Laying()
        {
            if (breed.lays <= 0f || WorldClock.Instance == null || AnimalKeepers.EggsKept(flock)) return false;
            WorldClock clock = WorldClock.Instance;
            if (clock.Day != _day)
            {
                _day = clock.Day;
                _layHour = _roll.NextDouble() < breed.lays ? 7f + (float)_roll.NextDouble() * 5f : -1f;
            }
            if (_layHour < 0f || clock.Hours < _layHour || !flock.RoomForEgg) return false;
            _layHour = -1f;
            _doing = Doing.Lay;
            Go(flock.Nest(this));
            return true;
        }

        /// <summary>
        /// Steer calls this each frame once the nest goal is reached. The first call sits the hen
        /// for 18 to 28 s, then she stands, lays and clucks.
        /// </summary>
        void Lay()
        {
            if (_sitUntil < 0f)
            {
                _sitUntil = Time.time + 18f + (float)_roll.NextDouble() * 10f;
                Play("sit");
                return;
            }
            if (Time.time < _sitUntil) return;
            _sitUntil = -1f;
            _doing = Doing.Stand;
            SpawnEgg();
            if (breed.kind == FowlKind.Hen) Sound(Sounds()?.cluck, 0.9f);
        }

        void SpawnEgg()
        {
            // Nothing spawns when the content has no item for this breed's egg id.
            ItemData item = Saving.Content.Item("item/" + breed.egg);
            if (item == null) return;
            GameObject egg = WorldItems.Spawn(item, 1, (Vector2)transform.position, default(Vector2), default(Net.Wire.InstanceId));
            ItemPickup pickup = egg != null ? egg.GetComponent<ItemPickup>() : null;
            if (pickup != null)
            {
                pickup.Lay(pickup.transform.position, false);
                // The flock is told about the egg once it is laid on the ground.
                flock.Laid(pickup);
            }
        }

        bool Crowing()
        {
            WorldClock clock = WorldClock.Instance;
            // Each Think call takes 0.3 off the countdown, however long the real gap between
            // calls.
            if (clock == null || (_crowIn -= 0.3f) > 0f) return false;
            // At dawn, meaning dawnStart to half an hour past dayStart, crows come every 25 to 85
            // countdown units. At other times the gap is 200 to 700 units, and half of those
            // chances are skipped.
            bool dawn = clock.Hours >= clock.dawnStart && clock.Hours < clock.dayStart + 0.5f;
            _crowIn = dawn ? 25f + (float)_roll.NextDouble() * 60f : 200f + (float)_roll.NextDouble() * 500f;
            if (!dawn && _roll.NextDouble() < 0.5) return false;
            Crow();
            return true;
        }

        void Crow()
        {
            // Birds whose art has no crow clip never crow.
            if (!_art.Has("crow")) return;
            _doing = Doing.Crow;
            _hasGoal = false;
            _until = Time.time + 4f;
            Play("crow", true);
            Sound(Sounds()?.crow, 1f);
            // Other flock members may queue an answer through AnswerLater.
            FowlFlock.Answer(this, "crow");
        }

        void Call(string clip)
        {
            // Only "crow" has its own answer, and any other call honks.
            if (clip == "crow") { Crow(); return; }
            Sound(Sounds()?.honk, 0.6f);
        }
        #endregion

        #region Moving
        void Go(Vector2 to)
        {
            _goal = to;
            _hasGoal = true;
            // A new goal resets the stuck timer.
            _stuck = 0f;
        }

        /// <summary>
        /// Walk and run speeds come from the clips, with fallbacks of 0.25 and 0.9.
        /// </summary>
        float Walking => _art.Get("walk")?.speed ?? 0.25f;
        float Running => _art.Get("run")?.speed ?? 0.9f;

        void Steer(float dt)
        {
            Vector2 want = Vector2.zero;
            float accel = 2.5f;
            if (_doing == Doing.Flee)
            {
                // Fleeing picks a random direction when the threat is exactly on the bird, then
                // turns it by the run's swerve angle.
                Vector2 away = At - _from;
                Vector2 dir = away.sqrMagnitude > 1e-06f ? away.normalized : UnityEngine.Random.insideUnitCircle.normalized;
                dir = (Vector2)(Quaternion.Euler(0f, 0f, _fleeTurn) * (Vector3)dir);
                // Swimmers make for the water when it is near and not behind them.
                if (flock.HasWater && breed.swims && Vector2.Distance(At, flock.Water) < 5f)
                {
                    Vector2 toWater = (flock.Water - At).normalized;
                    // Swimmers within 5 of the flock's water bend toward it, unless the water lies
                    // more than slightly behind them (dot product -0.2 or below).
                    if (Vector2.Dot(toWater, dir) > -0.2f) dir = (dir + toWater * 1.2f).normalized;
                }
                // Runs 15% faster until 0.6 s before the flight ends, and at half speed in water.
                // Acceleration of 18 against 2.5 lets it bolt almost at once.
                float burst = Time.time < _until - 0.6f ? 1.15f : 1f;
                want = dir * (InWater ? breed.flee * 0.5f : breed.flee * burst);
                accel = 18f;
                if (Time.time >= _until)
                {
                    _doing = Doing.Stand;
                    Play("idle");
                }
            }
            else if (_hasGoal)
            {
                Vector2 to = _goal - At;
                float dist = to.magnitude;
                // Walks 30% faster on a trip or when more than 1.5 times near away, and 40% faster
                // when hissing. Within 0.06 of the goal the walk ends and Think runs next frame.
                float speed = flock.tripping || dist > breed.near * 1.5f ? Walking * 1.3f : Walking;
                if (_doing == Doing.Hiss) speed = Walking * 1.4f;
                // Slows on approach: at speed 0.25 and 0.07 away, it moves at min(0.25, 0.21) =
                // 0.21.
                if (dist > 0.06f) want = to / dist * Mathf.Min(speed, dist * 3f);
                else
                {
                    _hasGoal = false;
                    if (_doing == Doing.Walk) { _doing = Doing.Stand; _thinkIn = 0f; }
                }
            }

            // Sits and lays only after arriving at the nest.
            if (_doing == Doing.Lay && !_hasGoal) Lay();

            // Keep a little room from the others.
            foreach (Fowl other in flock.members)
            {
                if (other == null || other == this) continue;
                Vector2 off = At - other.At;
                float d = off.magnitude;
                // Pushes apart by the fraction of overlap: with spacing 0.3 and another bird 0.15
                // away, the push is half of the larger of 2.5 × walk speed and half the current
                // target speed. Roosting birds allow 0.6 of the usual spacing.
                float room = _doing == Doing.Roost ? breed.space * 0.6f : breed.space;
                if (d < room && d > 0.0001f)
                    want += off / d * ((room - d) / room) * Mathf.Max(Walking * 2.5f, want.magnitude * 0.5f);
            }

            _v = Vector2.MoveTowards(_v, want, accel * dt);
            if (_v.sqrMagnitude > 1e-06f) Move(_v * dt);
            // Birds moving faster than 0.05 on land flatten the grass they pass.
            if (_v.sqrMagnitude > 0.0025f && !InWater)
                Grass.Tread((Vector2)transform.position, 0.05f, (Vector2)Screen(_v), dt);
        }

        // Tries the step straight on, then turned further and further aside.
        void Move(Vector2 step)
        {
            Vector2 from = transform.position;
            foreach (float turn in Tries)
            {
                Vector2 tried = turn == 0f ? step : (Vector2)(Quaternion.Euler(0f, 0f, turn) * (Vector3)step);
                Vector2 to = from + (Vector2)Screen(tried);
                if (Allowed(from, to))
                {
                    transform.position = to;
                    if (turn != 0f) _v = (Vector2)(Quaternion.Euler(0f, 0f, turn) * (Vector3)_v) * 0.9f;
                    _stuck = Mathf.Max(0f, _stuck - Time.deltaTime);
                    return;
                }
            }
            _v *= 0.3f;
            _stuck += Time.deltaTime;
            if (_stuck > 1.5f && _doing != Doing.Flee)
            {
                _hasGoal = false;
                _doing = Doing.Stand;
            }
        }

        bool Allowed(Vector2 from, Vector2 to)
        {
            // Cells of 4 or more block every breed. Birds that don't swim are also kept off cells
            // of 3 and from stepping into water deeper than 0.04 that gets deeper with the step.
            byte cell = NavGrid.At(to);
            if (cell >= 4) return false;
            if (!breed.swims)
            {
                if (cell >= 3) return false;
                if (WaterArea.All.Count > 0)
                {
                    float deep = WaterArea.DepthAt(to);
                    if (deep > 0.04f && deep > WaterArea.DepthAt(from)) return false;
                }
            }
            bool big = breed.kind == FowlKind.Goose || breed.kind == FowlKind.Gander;
            // Big birds test the path with a wider radius, 0.1 instead of 0.06.
            if (AnimalWays.Blocked(from, to, big ? 0.1f : 0.06f, true)) return false;

            // It may leave the flock's range only by heading back into it.
            float reach = flock.roam * (_doing == Doing.Flee ? 2.5f : 1.6f);
            Vector2 home = flock.tripping && flock.tripToWater ? Vector2.Lerp(flock.Home, flock.Water, 0.5f) : flock.Home;
            float was = Vector2.Distance(Ground(from), home);
            float will = Vector2.Distance(Ground(to), home);
            return will <= reach || will < was;
        }
        #endregion

        #region Drawing
        void Play(string name, bool once = false)
        {
            // A missing clip falls back to idle, but a once request still records the requested
            // name, so Ended receives that name.
            FowlArt.Clip clip = _art.Get(name) ?? _art.Get("idle");
            // The same looping clip is not restarted, but a once request always restarts from
            // frame 0.
            if (ReferenceEquals(clip, _clip) && !once) return;
            _clip = clip;
            _frame = 0f;
            _ended = false;
            _oneShot = once ? name : null;
        }

        void Animate(float dt)
        {
            // Turns at most 540 degrees a second toward the velocity, or toward the goal while
            // hissing with one. Below speed 0.02 it keeps its facing.
            float speed = _v.magnitude;
            Vector2 facing = _doing == Doing.Hiss && _hasGoal ? _goal - At : _v;
            if (facing.sqrMagnitude > 0.0004f)
            {
                float toward = Mathf.Atan2(facing.y, facing.x);
                _yaw = Mathf.MoveTowardsAngle(_yaw * Mathf.Rad2Deg, toward * Mathf.Rad2Deg, 540f * dt) * Mathf.Deg2Rad;
            }
            _heading = _art.Heading(_yaw);

            // Chooses a clip by motion only when no one-shot is playing. The order is swim, run
            // above 1.5 times walk speed, walk above 0.04, sit, hiss, then idle.
            if (_oneShot == null || _ended)
            {
                string clip;
                if (InWater) clip = "swim";
                else if (speed > Walking * 1.5f) clip = "run";
                else if (speed > 0.04f) clip = "walk";
                else if (_doing == Doing.Roost || (_doing == Doing.Lay && !_hasGoal)) clip = "sit";
                else if (_doing == Doing.Hiss && _art.Has("hiss")) clip = "hiss";
                else clip = "idle";
                Play(clip);
            }

            float fps = _clip.fps;
            // Walk and run play faster with speed relative to the clip's own speed. A walk clip of
            // 0.25 moving at 0.5 would double, but it is capped at 1.8 (run at 2.6) and floored at
            // 0.5.
            if (_clip.speed > 0f && (_clip.name == "walk" || _clip.name == "run"))
                fps *= Mathf.Clamp(speed / _clip.speed, 0.5f, _clip.name == "run" ? 2.6f : 1.8f);
            else if (_clip.name == "swim")
                fps *= Mathf.Clamp(0.6f + speed * 3f, 0.6f, 2.5f);

            _frame += fps * dt;
            if (_frame >= _clip.count)
            {
                // A finished one-shot holds its last frame, reports to Ended, and brings the next
                // think within 0.1 s. Other clips wrap if looping, or else hold their last frame.
                if (_oneShot != null && !_ended)
                {
                    _ended = true;
                    _frame = _clip.count - 1;
                    string done = _oneShot;
                    _oneShot = null;
                    Ended(done);
                    _thinkIn = Mathf.Min(_thinkIn, 0.1f);
                }
                else _frame = _clip.loop ? _frame % _clip.count : _clip.count - 1;
            }

            Vector3 pos = transform.position;
            // When the bird's spot is not drawn, the sprite, shadow and snapping are left as they
            // were.
            if (!BakedSheets.Drawn((Vector2)pos, out bool seen)) return;

            int frame = Mathf.FloorToInt(_frame);
            float now = Time.unscaledTime;
            // Refetches the sprite when the frame, heading, clip or seen flag changes, or after a
            // second of unscaled time.
            if (_drawnSprite == null || frame != _drawnFrame || _heading != _drawnHeading
                || !ReferenceEquals(_clip, _drawnClip) || seen != _drawnSeen || now >= _drawnAgain)
            {
                Sprite sprite = BakedSheets.Frame(_art.body, look, _clip.baked, frame, _heading, seen);
                if (!ReferenceEquals(sprite, _drawnSprite)) _body.sprite = sprite;
                _drawnSprite = sprite;
                _drawnFrame = frame;
                _drawnHeading = _heading;
                _drawnClip = _clip;
                _drawnSeen = seen;
                _drawnAgain = now + 1f;
            }

            // The shadow is hidden while swimming and only toggled on a change.
            bool shadow = !InWater;
            if (shadow != _shadowShown)
            {
                _shadowShown = shadow;
                _shadow.enabled = shadow;
            }

            // Drawn on whole pixels.
            if (pos != _drawnAt)
            {
                _drawnAt = pos;
                // Rounds to whole pixels: x 1.01 is 32.32 pixels, which rounds to 32, giving 1.0.
                Vector3 snapped = new Vector3(Mathf.Round(pos.x / Pixel) * Pixel, Mathf.Round(pos.y / Pixel) * Pixel, pos.z);
                _body.transform.position = snapped;
                _shadow.transform.position = snapped;
            }
        }

        static Sprite Shadow(int w, int h)
        {
            // Fills pixels inside the normalised ellipse (radius squared up to 1.05) with black at
            // alpha 60 and leaves the rest clear. At 32 pixels per unit it matches Pixel.
            if (Shadows.TryGetValue(w * 100 + h, out Sprite cached)) return cached;
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                hideFlags = HideFlags.DontSave
            };
            Color32[] px = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    float dx = (x + 0.5f - w * 0.5f) / (w * 0.5f);
                    float dy = (y + 0.5f - h * 0.5f) / (h * 0.5f);
                    px[y * w + x] = dx * dx + dy * dy <= 1.05f ? new Color32(0, 0, 0, 60) : new Color32(0, 0, 0, 0);
                }
            }
            tex.SetPixelData(px, 0, 0);
            tex.Apply(false);
            Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f), 32f);
            Shadows[w * 100 + h] = sprite;
            return sprite;
        }
        #endregion

        #region Sound
        static CritterSounds Sounds() => CritterSounds.Get();

        void Chatter(float dt)
        {
            // Chattier while the flock regroups.
            if ((_chatterIn -= dt * (Time.time < flock.RegroupUntil ? 3f : 1f)) > 0f) return;
            // The next gap is 0.5 to 2 times the breed's chatter interval. A roosting bird stays
            // silent 80% of the time.
            _chatterIn = breed.chatter * (0.5f + (float)_roll.NextDouble() * 1.5f);
            if (_doing == Doing.Roost && _roll.NextDouble() < 0.8) return;
            CritterSounds sounds = Sounds();
            if (sounds == null) return;
            Sound(breed.kind == FowlKind.Hen || breed.kind == FowlKind.Cock ? sounds.cluck
                : breed.kind == FowlKind.Duck || breed.kind == FowlKind.Drake ? sounds.quack : sounds.honk, 0.45f);
        }

        void Sound(AudioResource sound, float volume)
        {
            // Plays nothing for a missing clip, otherwise plays at the bird's position on the
            // ambience bus.
            if (sound == null) return;
            Audio.AudioManager.SpawnSound(sound, transform.position, true, 9f, volume, true, 0.92f, 1.08f, 1f,
                false, true, null, 1f, Audio.AudioBus.Ambience, false, false);
        }
        #endregion

        #region Death
        void Die(Vector2 way)
        {
            // Feather colours are read before the object is destroyed. Big birds shed more
            // feathers over a wider puff. The flock is alarmed at the death spot before the bird
            // leaves its member list.
            List<Color32> colours = Colours();
            bool big = breed.kind == FowlKind.Goose || breed.kind == FowlKind.Gander;
            FowlFeathers.Puff((Vector2)transform.position, big ? 0.35f : 0.18f, colours, way, big ? 46 : 30);
            Bleed(big, way);
            Drops.Fall(DropBody, transform.position, way, DropTable.When.Killed, 0.3f);
            Sound(Sounds()?.flap, 0.8f);
            flock.Alarm(At, this);
            flock.members.Remove(this);
            Destroy(gameObject);
        }

        void Bleed(bool big, Vector2 way)
        {
            // Skipped when blood is turned off. Drop count scales with the blood amount: a small
            // bird at amount 0.5 sheds 4. A near-zero hit direction is replaced by a random one.
            if (Blood.Amount <= 0f) return;
            Vector2 at = transform.position;
            float height = big ? 0.25f : 0.12f;
            Vector2 dir = way.sqrMagnitude > 0.0001f ? way.normalized : UnityEngine.Random.insideUnitCircle.normalized;
            int drops = Mathf.RoundToInt((big ? 14 : 8) * Blood.Amount);
            for (int i = 0; i < drops; i++)
            {
                Vector2 fling = (dir + UnityEngine.Random.insideUnitCircle * 0.6f)
                    * UnityEngine.Random.Range(0.6f, big ? 2.4f : 1.8f);
                Blood.Drip(at, height, new Vector3(fling.x, fling.y, UnityEngine.Random.Range(0.3f, 1.2f)), null, 1);
            }
            BloodCanvas.OnGround(at).Blot(at, 1, Blood.Fresh);
        }

        // The light, solid colours of the current frame, for the feathers.
        List<Color32> Colours()
        {
            // Returns an empty list for a missing sprite or an unreadable texture. It keeps pixels
            // with alpha above 200 and r+g+b above 150, and repeats are kept, so a colour covering
            // more pixels appears more often.
            List<Color32> found = new List<Color32>();
            Sprite sprite = _body.sprite;
            if (sprite == null || !sprite.texture.isReadable) return found;
            Rect rect = sprite.textureRect;
            Color32[] px = sprite.texture.GetPixels32();
            int width = sprite.texture.width;
            for (int y = (int)rect.yMin; y < (int)rect.yMax; y++)
            {
                for (int x = (int)rect.xMin; x < (int)rect.xMax; x++)
                {
                    Color32 c = px[y * width + x];
                    if (c.a > 200 && c.r + c.g + c.b > 150) found.Add(c);
                }
            }
            return found;
        }
        #endregion

        /// <summary>
        /// Order matters: NetDoing sends the index, and PuppetFrame clamps received values to Look,
        /// so Look must stay last.
        /// </summary>
        enum Doing
        {
            Stand,
            Walk,
            Feed,
            Flee,
            Roost,
            Crow,
            Hiss,
            Preen,
            Lay,
            Look
        }
    }
}
