/*
 * Simulates one swine in a herd. Each frame Update refreshes its ground position and water depth,
 * applies any pending startle, and every few tenths of a second runs Think. Think picks a state
 * from errands, threats the herd reports, the mother, the herd's waking hours and a random choice.
 * Steer then turns that state into a wished velocity plus spacing from herd mates, Move tries the
 * step at a fan of angles, and Animate picks and advances a clip. These methods share _doing, the
 * _until deadline, _goal/_hasGoal and _v. After BecomePuppet, Update hands every frame to
 * PuppetFrame, which copies state from a network pose instead of deciding.
 */
using System.Collections.Generic;
using Core;
using Environment;
using Player;
using UnityEngine;
using UnityEngine.Rendering;

namespace Animals
{
    /// A pig, boar or sow. It roots, wanders, rests, wallows and sleeps with its herd, flees
    /// or charges what threatens it, and mirrors a network pose once it becomes a puppet.
    public class Swine : MonoBehaviour, Player.ISimLodBody
    {
        /// <summary>
        /// Every enabled swine, added in OnEnable and removed in OnDisable.
        /// </summary>
        public static readonly List<Swine> Live = new List<Swine>();

        /// Driven by a network pose rather than by its own decisions.
        public bool IsPuppet { get { return _puppet != null; } }

        /// <summary>
        /// When set, Update runs PuppetFrame and skips Think, Steer and Move entirely.
        /// </summary>
        Net.Npcs.AnimalPuppet _puppet;

        /// <summary>
        /// One thirty-second of a unit; Animate snaps the drawn sprites to this grid, matching the
        /// 32 pixels per unit used for shadow sprites.
        /// </summary>
        const float Pixel = 1f / 32f;
        /// <summary>
        /// Angles in degrees that Move tries in order: straight ahead first, then alternately to
        /// each side, wider each time, up to 120.
        /// </summary>
        static readonly float[] Tries = { 0f, 25f, -25f, 50f, -50f, 80f, -80f, 120f, -120f };
        /// <summary>
        /// Shadow sprites shared by all swine, keyed by width * 100 + height, so a 19 by 5 shadow
        /// is stored under 1905.
        /// </summary>
        static readonly Dictionary<int, Sprite> Shadows = new Dictionary<int, Sprite>();

        /// <summary>
        /// The numeric order is shared with the network: NetDoing sends it as a byte and
        /// PuppetFrame clamps incoming values to Dead.
        /// </summary>
        enum Doing
        {
            Stand, Walk, Root, Rest, Sleep, Wallow, Shake, Flee, Charge, Guard, Dying, Dead
        }

        [System.NonSerialized] public SwineBreed breed;
        [System.NonSerialized] public SwineHerd herd;
        [System.NonSerialized] public string look;
        [System.NonSerialized] public int rank;
        [System.NonSerialized] public Swine mother;

        FowlArt _art;
        SpriteRenderer _body;
        SpriteRenderer _shadow;
        Breakable _breaks;
        System.Random _roll;

        Doing _doing;
        /// <summary>
        /// Time at which the current state may end; what it means depends on the state (rest
        /// length, flee length, charge length, pause).
        /// </summary>
        float _until;
        /// <summary>
        /// Countdown to the next Think; setting it to 0 makes the next Update think at once.
        /// </summary>
        float _thinkIn;
        float _depthIn;
        float _depth;
        /// <summary>
        /// Seconds spent blocked; Move raises and lowers it, and Go resets it.
        /// </summary>
        float _stuck;
        float _gruntIn;
        float _yaw;
        Vector2 _v;
        Vector2 _goal;
        /// <summary>
        /// The point it flees from, or faces while guarding.
        /// </summary>
        Vector2 _from;
        bool _hasGoal;
        /// <summary>
        /// Sideways offset in degrees, picked once per flight, so herd mates fleeing the same point
        /// spread apart.
        /// </summary>
        float _fleeTurn;

        Character _target;
        Vector2 _targetAt;
        /// <summary>
        /// True once the goring hit has landed, or from the start of a bluff; while true the charge
        /// stops tracking its target.
        /// </summary>
        bool _gored;
        /// <summary>
        /// Time the carcass is removed; below zero means not set.
        /// </summary>
        float _rotAt = -1f;
        /// <summary>
        /// Time a heard startle takes effect; below zero means none is pending.
        /// </summary>
        float _startleAt = -1f;
        Vector2 _startleFrom;

        /// <summary>
        /// The default value means no errand; DoErrand resets it to that when the errand has
        /// nothing more to do.
        /// </summary>
        AnimalErrand _errand;
        /// <summary>
        /// Set when walking to the wallow, so that Arrived turns the arrival into wallowing.
        /// </summary>
        bool _wallowNext;

        FowlArt.Clip _clip;
        float _frame;
        /// <summary>
        /// Name of a clip playing once through; while set, Animate does not pick clips by state.
        /// </summary>
        string _oneShot;

        public byte NetDoing { get { return (byte)_doing; } }
        /// <summary>
        /// Passes the ground velocity through Fowl.Screen; PuppetFrame reads the pose velocity back
        /// through Fowl.Ground.
        /// </summary>
        public Vector2 NetVelocity { get { return Fowl.Screen(_v); } }
        public float NetYaw { get { return _yaw; } }
        public bool NetFleeing { get { return _doing == Doing.Flee || _doing == Doing.Charge; } }
        public bool NetInWater { get { return _depth > 0.1f; } }
        /// <summary>
        /// Zero while dying or dead, otherwise what the Breakable has left, or 1 when there is
        /// none.
        /// </summary>
        public float NetHealth { get { return Dead ? 0f : (_breaks != null ? _breaks.Left : 1f); } }

        /// Hands this one to a network puppet: it stops deciding for itself and can no longer be broken here.
        public void BecomePuppet(Net.Npcs.AnimalPuppet puppet)
        {
            _puppet = puppet;
            Lod = null;
            // A pending startle would otherwise keep LodEngaged true.
            _startleAt = -1f;
            if (_breaks != null) _breaks.health = float.PositiveInfinity;
        }

        /// <summary>
        /// Takes state, velocity, depth and yaw from the pose; the transform is never moved here.
        /// </summary>
        void PuppetFrame()
        {
            // Frame time is capped at 0.05 s, as in Update, so a long hitch cannot jump the
            // animation forward.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            At = Fowl.Ground(transform.position);
            if (_puppet.Has)
            {
                Net.Npcs.AnimalPose p = _puppet.Pose;
                _v = Fowl.Ground((Vector3)p.Velocity);
                _depth = p.Has(8) ? 0.2f : 0f;
                // Out-of-range states clamp to Dead; First is cleared right after, so only the
                // first pose counts as joining.
                Become((Doing)Mathf.Min((int)p.Doing, (int)Doing.Dead), _puppet.First);
                _puppet.First = false;
                // Yaw comes from the pose only when nearly still (speed under 0.02) or lying;
                // otherwise Animate turns it toward the velocity.
                if (_v.sqrMagnitude < 0.0004f || Lying) _yaw = p.Yaw;
            }
            if (_doing != Doing.Dead) Grunt(dt);
            Animate(dt);
        }

        /// <summary>
        /// Moves to a new state with the matching sound and one-shot clip. Dying followed by Dead
        /// is ignored, because the die clip ends in Dead on its own inside Animate.
        /// </summary>
        void Become(Doing want, bool first)
        {
            if (want == _doing || (_doing == Doing.Dying && want == Doing.Dead)) return;
            if (want == Doing.Dying || want == Doing.Dead)
            {
                // Joining late: the carcass is all the mirror has, so no dying to play.
                if (first && want == Doing.Dead)
                {
                    _doing = Doing.Dead;
                    Play("dead", once: false);
                    return;
                }
                // Animate switches Dying to Dead when the die clip finishes.
                _doing = Doing.Dying;
                _v = Vector2.zero;
                Play("die", true);
                Sound(Sounds()?.squeal);
                return;
            }
            if (want == Doing.Shake) Play("shake", true);
            _doing = want;
        }

        public void NetStruck() { Sound(Sounds()?.squeal, 0.8f); }
        /// <summary>
        /// The direction is not used here; a kill reported this way always plays the dying clip.
        /// </summary>
        public void NetKilled(Vector2 way) { Become(Doing.Dying, false); }

        /// Where it stands on the ground.
        public Vector2 At { get; private set; }
        /// <summary>
        /// Counts Dying as dead, so thinking, steering and errands stop as soon as the death clip
        /// starts.
        /// </summary>
        public bool Dead { get { return _doing == Doing.Dying || _doing == Doing.Dead; } }

        /// What falls when this one breaks.
        public Drops.Body DropBody { get { return new Drops.Body(breed.kind.ToString(), !breed.male && !breed.young, breed.male, breed.young, false); } }
        public bool Lying { get { return _doing == Doing.Rest || _doing == Doing.Sleep || _doing == Doing.Wallow; } }

        public float Radius
        {
            // For example, a length of 1.0 gives 0.42, so two such bodies touch at 0.84 apart.
            get { return breed.length * 0.42f; }
        }

        public AnimalErrand Errand { get { return _errand; } }

        public void Face(float yaw) { _yaw = yaw; }

        /// <summary>
        /// Ignored while dead, led or held, so a visit never replaces a Follow or a Hold.
        /// </summary>
        public void Visit(Vector2 at, float seconds)
        {
            if (Dead || _errand.Led || _errand.What == AnimalErrand.Kind.Hold) return;
            _errand = AnimalErrand.VisitTo(Fowl.Ground(at), seconds, false);
            _thinkIn = 0f;
        }

        /// Stand still for a while, wherever it is.
        public void Hold(float seconds)
        {
            if (Dead) return;
            _errand = AnimalErrand.HoldFor(seconds);
            _hasGoal = false;
            // One that is lying stays down.
            if (!Lying) _doing = Doing.Stand;
            _thinkIn = 0f;
        }

        public void Follow(Transform leader)
        {
            if (Dead || leader == null) return;
            _errand = AnimalErrand.FollowBehind(leader);
            _thinkIn = 0f;
        }

        /// <summary>
        /// Drops any errand and thinks on the next frame.
        /// </summary>
        public void LetGo()
        {
            _errand = default(AnimalErrand);
            _thinkIn = 0f;
        }

        /// <summary>
        /// Turns the errand's next step into a state. Returns false and clears the errand once it
        /// has nothing more to give, so Think falls through to its other choices.
        /// </summary>
        bool DoErrand()
        {
            Vector2 to;
            AnimalErrand.Step step = _errand.Next(At, Radius, out to);
            switch (step)
            {
                case AnimalErrand.Step.Go:
                case AnimalErrand.Step.Hurry:
                    // Go and Hurry both just walk; Steer picks the trot for a led one that is more
                    // than 2 away from its goal.
                    Go(to);
                    _doing = Doing.Walk;
                    return true;
                case AnimalErrand.Step.Stand:
                    _hasGoal = false;
                    if (!Lying) _doing = Doing.Stand;
                    // A short 0.4 s pause before the errand is asked again.
                    _until = Time.time + 0.4f;
                    return true;
                case AnimalErrand.Step.Eat:
                case AnimalErrand.Step.Sit:
                    Vector2 where = _errand.At - At;
                    // Faces the errand's spot, then roots there until the errand's end time.
                    if (where.sqrMagnitude > 0.0001f) _yaw = Mathf.Atan2(where.y, where.x);
                    _hasGoal = false;
                    _doing = Doing.Root;
                    _until = _errand.Until;
                    return true;
                default:
                    _errand = default(AnimalErrand);
                    return false;
            }
        }

        /// <summary>
        /// Creates the animal under its herd. The random source is set before Build because Build
        /// draws from it, and the same seed repeats every draw from _roll.
        /// </summary>
        public static Swine Make(SwineHerd herd, SwineKind kind, string look, Vector3 at, int seed, Swine mother = null)
        {
            SwineBreed breed = SwineBreed.Of(kind);
            GameObject go = new GameObject(string.Format("{0} ({1})", kind, look));
            go.transform.SetParent(herd.transform, true);
            go.transform.position = at;
            Swine s = go.AddComponent<Swine>();
            s.breed = breed;
            s.herd = herd;
            s.look = look;
            s.mother = mother;
            s._roll = new System.Random(seed);
            s.Build();
            return s;
        }

        /// <summary>
        /// Sets up art, sprites, collider and Breakable. Update does nothing until breed and art
        /// exist, so the swine stays idle if the art sheet is missing.
        /// </summary>
        void Build()
        {
            _art = FowlArt.Of(breed.sheet, "Beasts");
            if (_art != null && System.Array.IndexOf(_art.looks, look) < 0 && _art.looks.Length > 0)
                look = _art.looks[0];
            // The sorting group makes body and shadow sort as one object, with the shadow at order
            // -1 beneath the body.
            gameObject.AddComponent<SortingGroup>().sortingLayerName = "Default";

            GameObject body = new GameObject("Body");
            body.transform.SetParent(transform, false);
            _body = body.AddComponent<SpriteRenderer>();

            GameObject shadow = new GameObject("Shadow");
            shadow.transform.SetParent(transform, false);
            _shadow = shadow.AddComponent<SpriteRenderer>();
            _shadow.sprite = Shadow(breed.young ? 9 : 19, breed.young ? 3 : 5);
            _shadow.sortingOrder = -1;

            BoxCollider2D box = gameObject.AddComponent<BoxCollider2D>();
            box.isTrigger = true;
            box.size = new Vector2(breed.length * 0.8f, breed.tall * 0.7f);
            box.offset = new Vector2(0f, breed.tall * 0.4f);

            _breaks = gameObject.AddComponent<Breakable>();
            _breaks.health = breed.health;
            _breaks.material = Enums.HitMaterial.Flesh;
            _breaks.tall = breed.tall;
            // Hits and kills reach the swine only through these Breakable events.
            _breaks.Struck += (_, __, way) => Struck(way);
            _breaks.Broke += (_, way) => Killed(way);

            At = Fowl.Ground(transform.position);
            _yaw = (float)_roll.NextDouble() * Mathf.PI * 2f;
            // Random start offsets (think within 0.6 s, first grunt after 4 to 14 s, animation
            // frame) keep a herd from acting in lockstep.
            _thinkIn = (float)_roll.NextDouble() * 0.6f;
            _gruntIn = 4f + (float)_roll.NextDouble() * 10f;
            Play("idle");
            _frame = (float)_roll.NextDouble() * 8f;
        }

        /// Which simulation is running this one, if one has claimed it.
        public SimLod Lod { get; set; }
        /// <summary>
        /// True while fleeing, charging, dying, guarding or waiting on a startle.
        /// </summary>
        public bool LodEngaged { get { return _doing == Doing.Flee || _doing == Doing.Charge || _doing == Doing.Dying || _doing == Doing.Guard || _startleAt >= 0f; } }
        public float LodReach { get { return 0f; } }

        void OnEnable() { Live.Add(this); }
        void OnDisable() { Live.Remove(this); }

        void Update()
        {
            if (breed == null || _art == null) return;
            if (_puppet != null) { PuppetFrame(); return; }
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            At = Fowl.Ground(transform.position);

            if (_doing == Doing.Dead)
            {
                // Dead bodies only animate, and are removed once the time set in Killed has
                // passed.
                if (_rotAt > 0f && Time.time > _rotAt) Destroy(gameObject);
                Animate(dt);
                return;
            }
            // Dormant under its Lod: nothing to do here.
            if (Lod != null && Lod.Dormant) return;

            // Water depth is resampled every 0.2 s, and treated as 0 when there is no water at
            // all.
            if ((_depthIn -= dt) <= 0f)
            {
                _depthIn = 0.2f;
                _depth = WaterArea.All.Count > 0 ? WaterArea.DepthAt(transform.position) : 0f;
            }

            // A startle lands once its delay is up.
            if (_startleAt >= 0f && Time.time >= _startleAt)
            {
                _startleAt = -1f;
                // Already running, charging or dying: leave it be.
                if (_doing != Doing.Flee && _doing != Doing.Charge && _doing != Doing.Dying)
                    Flee(_startleFrom, raise: false);
            }

            if ((_thinkIn -= dt) <= 0f)
            {
                // Thinks every 0.3 to 0.5 s while its body is visible to some camera, and every
                // 0.8 s otherwise.
                _thinkIn = _body.isVisible ? 0.3f + (float)_roll.NextDouble() * 0.2f : 0.8f;
                Think();
            }

            Steer(dt);
            Grunt(dt);
            Animate(dt);
            // The Breakable's ground point follows the animal after it has moved.
            _breaks.ground = transform.position;
        }

        /// <summary>
        /// Decides the next state in a fixed order of priority: hold or follow errands, fleeing,
        /// threats, guarding, visit errands, the mother, bedtime, lying, wallowing, the current
        /// task, regrouping, and lastly a random choice. Each branch that settles the state
        /// returns.
        /// </summary>
        void Think()
        {
            if (Dead) return;
            if (_doing == Doing.Shake && _oneShot != null) return;   // shaking off; let it finish
            // A charge is never cut short by thinking before its deadline.
            if (_doing == Doing.Charge && Time.time < _until) return;

            // Held or led: the errand comes before anything else
            if ((_errand.What == AnimalErrand.Kind.Hold || _errand.What == AnimalErrand.Kind.Follow) && DoErrand()) return;

            // Still fleeing: a threat that comes back keeps it running.
            SwineHerd.Threat threat;
            float judged;
            if (_doing == Doing.Flee)
            {
                // A threat judged above -0.6 times fear keeps the flight going for at least 0.8 s
                // more; with fear 5 the cut-off is -3.
                if (herd.Worst(this, out threat, out judged) && judged > -breed.fear * 0.6f)
                {
                    _from = threat.at;   // it has seen it come back: turn further away
                    _until = Mathf.Max(_until, Time.time + 0.8f);
                }
                if (Time.time < _until) return;
                // A tame one turns to guard for 2 to 4 s after its flight; a wild one falls
                // through and weighs the threat again.
                if (!breed.wild) { _doing = Doing.Guard; _until = Time.time + 2f + (float)_roll.NextDouble() * 2f; return; }
            }

            if (herd.Worst(this, out threat, out judged))
            {
                float dist = Vector2.Distance(threat.at, At);
                // A judgement above zero means it must act now.
                if (judged > 0f)
                {
                    // Close, and someone to go for: a wild one charges, a tame one sometimes.
                    if (breed.charges && dist < 1.3f && !threat.known && threat.who != null &&
                        (breed.wild || _roll.NextDouble() < 0.4))
                    {
                        Charge(threat.who, threat.at);
                        return;
                    }
                    // a sow with young showing a holding face instead of running
                    if (breed.kind == SwineKind.WildSow && this == herd.Lead() &&
                        HasYoungNear() && _doing != Doing.Guard && dist > 1.6f)
                    {
                        _doing = Doing.Guard;
                        _hasGoal = false;
                        _from = threat.at;
                        _until = Time.time + 1.5f;
                        herd.Alarm(threat.at, this);
                        Sound(Sounds()?.grunt, 0.9f);
                        return;
                    }
                    // A guarding sow, still close: half the time a bluff charge.
                    if (_doing == Doing.Guard && breed.kind == SwineKind.WildSow &&
                        dist < 2.4f && threat.who != null && _roll.NextDouble() < 0.5)
                    { Charge(threat.who, threat.at, bluff: true); return; }
                    // Otherwise it runs and passes the alarm on to the herd.
                    Flee(threat.at, raise: true);
                    return;
                }
                // A mild threat, below zero but above -0.5 times fear, makes a wild one that is
                // standing stop and face it for a second.
                if (breed.wild && judged > -breed.fear * 0.5f && !Lying)
                {
                    _doing = Doing.Guard; _from = threat.at; _hasGoal = false; _until = Time.time + 1f;
                    return;
                }
            }
            if (_doing == Doing.Guard && Time.time < _until) return;

            // A visit gives way to threats and guarding, unlike a hold or a follow.
            if (_errand.What == AnimalErrand.Kind.Visit && DoErrand()) return;

            // Young stay by their mother whatever the hour, and lie down beside her when she does
            if (breed.young && mother != null && !mother.Dead)
            {
                // Lies down once near a mother who is lying; walks back when it is further from
                // her than breed.near.
                if (mother.Lying && Vector2.Distance(At, mother.At) < breed.near)
                {
                    if (!Lying) Bed();
                    return;
                }
                if (Vector2.Distance(At, mother.At) > breed.near)
                {
                    Go(mother.At + Random.insideUnitCircle * breed.near * 0.5f);
                    _doing = Doing.Walk;
                    return;
                }
            }

            // Outside its waking hours it goes to bed.
            bool day;
            // Outside waking hours Bed runs on every Think, which is what keeps a sleeper down,
            // since Bed leaves no deadline.
            if (!herd.UpAndAbout(out day)) { Bed(); return; }

            // Lying: stay down until the time is up, then get up, sometimes with a shake
            if (Lying && _doing != Doing.Wallow)
            {
                if (Time.time < _until) return;
                // On getting up, 30% of the time it shakes first; the shake clip ends in Stand
                // inside Animate.
                if (_roll.NextDouble() < 0.3) { _doing = Doing.Shake; Play("shake", once: true); return; }
                _doing = Doing.Stand; return;             // get up into being awake
            }

            // By day, now and then, lie down for a while.
            if (day && !Lying && _roll.NextDouble() < 0.25)
            {
                LieDown(_roll.NextDouble() < 0.6 ? Doing.Rest : Doing.Sleep);
                _until = Time.time + 60f + (float)_roll.NextDouble() * 120f;
                return;
            }

            if (_doing == Doing.Wallow)
            {
                if (Time.time < _until) return;
                _doing = Doing.Shake;
                Play("shake", once: true);
                return;
            }

            // Finished what it was doing — unless it was moving somewhere
            if ((_doing == Doing.Stand || _doing == Doing.Root) && Time.time < _until) return;
            if (_doing == Doing.Walk && _hasGoal) return;

            // grown ones drift back towards the middle of the herd
            // after a while, so one never scatters for good
            if (breed.near > 0f && !breed.young)
            {
                Vector2 mid = herd.Middle(this);
                if (Vector2.Distance(At, mid) > breed.near)
                {
                    Go(Vector2.Lerp(At, mid, 0.5f) + Random.insideUnitCircle * breed.near * 0.3f);
                    _doing = Doing.Walk;
                    return;
                }
            }

            Choose();
        }

        /// <summary>
        /// Draws once: below 0.05 it goes to wallow (grown ones only, between hours 10 and 17, or
        /// at any hour when there is no clock, when the herd has a wallow); below 0.6 it roots for
        /// 6 to 22 s; below 0.88 it strolls 1 to 4 units; otherwise it stands for 2 to 7 s. With r
        /// = 0.03 and no wallow, it roots.
        /// </summary>
        void Choose()
        {
            float r = (float)_roll.NextDouble();
            // Wallowing only in the warm middle of the day.
            World.WorldClock clock = World.WorldClock.Instance;
            bool morning = clock == null || (clock.Hours >= 10f && clock.Hours < 17f);
            if (herd.HasWallow && morning && !breed.young && r < 0.05f)
            {
                Go(herd.Wallow + Random.insideUnitCircle * 0.5f);
                _doing = Doing.Walk;
                _wallowNext = true;
                return;
            }
            if (r < 0.6f)
            {
                _doing = Doing.Root;
                _hasGoal = false;
                _until = Time.time + 6f + (float)_roll.NextDouble() * 16f;
                return;
            }
            if (r < 0.88f)
            {
                float a = (float)_roll.NextDouble() * Mathf.PI * 2f;
                Vector2 to = At + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * (1f + (float)_roll.NextDouble() * 3f);
                // Never stroll out past roam: pull the spot back inside it
                if (Vector2.Distance(to, herd.Home) > herd.roam)
                    to = herd.Home + (to - herd.Home).normalized * herd.roam * (float)_roll.NextDouble();
                Go(to);
                _doing = Doing.Walk;
                return;
            }
            _doing = Doing.Stand;
            _hasGoal = false;
            _until = Time.time + 2f + (float)_roll.NextDouble() * 5f;
        }

        /// <summary>
        /// Steer calls this when it comes within 0.1 of its goal.
        /// </summary>
        void Arrived()
        {
            if (_wallowNext)
            {
                _wallowNext = false;
                _doing = Doing.Wallow;
                _until = Time.time + 15f + (float)_roll.NextDouble() * 20f;
                return;
            }
            if (_doing == Doing.Walk)
            {
                _doing = Doing.Stand;
                _thinkIn = 0f;
            }
        }

        // Everyone sleeps close but not on each other: young beside the mother; the rest
        // around a ring of the sty, ringed out as the herd grows.
        void Bed()
        {
            // A swine missing from the member list sleeps at slot 0.
            int i = Mathf.Max(0, herd.members.IndexOf(this));
            float angle = i * 2.4f;
            float span = Radius * 1.9f * Mathf.Sqrt(i + 0.5f);
            Vector2 spot = breed.young && mother != null
                ? mother.At + new Vector2(Mathf.Cos(mother._yaw - Mathf.PI * 0.5f), Mathf.Sin(mother._yaw - Mathf.PI * 0.5f)) * (mother.Radius * 0.7f + Radius)
                    + new Vector2(Mathf.Cos(mother._yaw), Mathf.Sin(mother._yaw)) * ((i % 4) - 1.5f) * Radius * 1.6f
                : herd.Sty + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * span;
            // It walks until within 0.3 of its spot and lies down on a later Think, 70% of the
            // time to sleep.
            if (!Lying && Vector2.Distance(At, spot) > 0.3f) { Go(spot); _doing = Doing.Walk; return; }

            // go down on their own, as a pig does after a rootling wander
            if (!Lying) LieDown(_roll.NextDouble() < 0.7 ? Doing.Sleep : Doing.Rest);
        }

        /// <summary>
        /// The deadline of 0 lets it rise on its next Think unless the caller sets one or Think
        /// keeps sending it to Bed.
        /// </summary>
        void LieDown(Doing how)
        {
            _hasGoal = false;
            _doing = how;
            _until = 0f;
        }

        /// <summary>
        /// Counts any young herd member within 5 units, not only its own.
        /// </summary>
        bool HasYoungNear()
        {
            foreach (Swine s in herd.members)
                if (s != null && s.breed.young && !s.Dead && Vector2.Distance(s.At, At) < 5f)
                    return true;
            return false;
        }

        /// <summary>
        /// Speeds come from the clips' own speeds, falling back to 0.5 for walking and 1.2 for
        /// trotting when a clip is missing.
        /// </summary>
        float Walking { get { FowlArt.Clip c = _art.Get("walk"); return c != null ? c.speed : 0.5f; } }
        float Trotting { get { FowlArt.Clip c = _art.Get("trot"); return c != null ? c.speed : 1.2f; } }

        /// A heard noise: flee from it after a short delay, unless already running or dead.
        public void Startle(Vector2 from, float after)
        {
            // Only one startle waits at a time; any others that arrive meanwhile are dropped.
            if (Dead || _doing == Doing.Flee || _doing == Doing.Charge || _startleAt >= 0f) return;
            _startleAt = Time.time + after;
            _startleFrom = from;
        }

        void Flee(Vector2 from, bool raise)
        {
            // Turn, sound and alarm happen only when a flight starts; calls during a flight just
            // renew the point and the deadline.
            bool burst = _doing != Doing.Flee;
            _doing = Doing.Flee;
            _from = from;
            _hasGoal = false;
            _wallowNext = false;
            // Wild ones run for 3 to 5 s, tame ones for 1 to 2 s.
            _until = Time.time + (breed.wild ? 3f + (float)_roll.NextDouble() * 2f : 1f + (float)_roll.NextDouble());
            if (burst)
            {
                _fleeTurn = ((float)_roll.NextDouble() * 2f - 1f) * 35f;
                Sound(breed.young ? Sounds()?.squeal : Sounds()?.grunt, 0.8f);
                if (raise) herd.Alarm(from, this);
            }
        }

        void Charge(Character who, Vector2 at, bool bluff = false)
        {
            // A bluff sets _gored from the start, so Steer never updates the target point and
            // never gores.
            _doing = Doing.Charge; _target = who; _targetAt = at; _gored = bluff;
            // A bluff: don't close the last bit — square up and hope it thinks twice.
            _hasGoal = false;
            _until = Time.time + (bluff ? 0.8f : 2.4f);
            Sound(Sounds()?.squeal);
        }

        /// <summary>
        /// A hit brings a charge back when the breed charges, more than 0.3 is left, it is wild or
        /// wins a 60% roll, and someone alive is within 2.5. Otherwise it flees, and setting Stand
        /// first makes even a swine already fleeing start a new burst with its alarm. The run then
        /// lasts 3 to 5 s for any breed.
        /// </summary>
        void Struck(Vector2 way)
        {
            if (Dead) return;
            Vector2 from = Fowl.Ground(_breaks.LastFrom);
            Sound(Sounds()?.squeal);
            if (breed.charges && _breaks.Left > 0.3f && (breed.wild || _roll.NextDouble() < 0.6))
            {
                Character attacker = Nearest(_breaks.LastFrom);
                if (attacker != null) { Charge(attacker, from); return; }
            }
            _doing = Doing.Stand;
            Flee(from, raise: true);
            _until = Time.time + 3f + (float)_roll.NextDouble() * 2f;
        }

        /// <summary>
        /// Returns the closest living character strictly within 2.5, or null.
        /// </summary>
        static Character Nearest(Vector2 at)
        {
            Character best = null;
            float bestd = 2.5f;
            foreach (Character c in Character.All)
            {
                if (c == null || !c.IsAlive) continue;
                float d = Vector2.Distance(c.transform.position, at);
                if (d < bestd) { bestd = d; best = c; }
            }
            return best;
        }

        void Killed(Vector2 way)
        {
            _doing = Doing.Dying;
            _hasGoal = false;
            _v = Vector2.zero;
            Play("die", true);
            Sound(Sounds()?.squeal);
            herd.Alarm(At, this);
            // The carcass stays for 900 s before Update removes it.
            _rotAt = Time.time + 900f;
            Drops.Fall(DropBody, transform.position, way, DropTable.When.Killed, 0.3f);
            Carcasses.Lay(this, DropBody);
        }

        void Go(Vector2 to)
        {
            _goal = to;
            _hasGoal = true;
            _stuck = 0f;
        }

        /// <summary>
        /// Builds a wished velocity from the state, adds a push away from herd mates, then eases _v
        /// toward it at the state's acceleration and moves.
        /// </summary>
        void Steer(float dt)
        {
            Vector2 wish = Vector2.zero;
            float accel = 2f;

            switch (_doing)
            {
                case Doing.Flee:
                    Vector2 away = At - _from;
                    // With no distance to the threat, it runs in a random direction.
                    Vector2 dir = away.sqrMagnitude > 0.000001f ? away.normalized : Random.insideUnitCircle.normalized;
                    dir = (Vector2)(Quaternion.Euler(0f, 0f, _fleeTurn) * dir);
                    // A wild herd scatters as one — each one leans towards the way the herd
                    // is already running, so no two are chasing different sounds.
                    if (breed.wild && Time.time < herd.fleeUntil)
                        dir = (dir * 0.35f + herd.fleeWay).normalized;
                    if (breed.young && mother != null && !mother.Dead && Vector2.Distance(At, mother.At) > 0.5f)
                        dir = (dir * 0.4f + (mother.At - At).normalized).normalized;
                    wish = dir * (breed.wild ? breed.flee : Trotting * 1.2f);
                    accel = breed.wild ? 14f : 6f;
                    // Wild ones stop here when the deadline passes; tame ones wait for Think to
                    // move them to Guard.
                    if (Time.time >= _until && breed.wild) _doing = Doing.Stand;
                    break;

                case Doing.Charge:
                    if (_target != null && !_gored) _targetAt = Fowl.Ground(_target.transform.position);
                    Vector2 to = _targetAt - At;
                    // With no distance left it keeps charging along its transform's right.
                    wish = (to.sqrMagnitude > 0.000001f ? to.normalized : (Vector2)transform.right) * breed.flee * 1.1f;
                    accel = 16f;
                    // Gores once at 0.45 or closer, then the charge ends at most 0.6 s later.
                    if (!_gored && _target != null && to.magnitude < 0.45f)
                    {
                        _gored = true;
                        Gore(_target, to.normalized);
                        _until = Mathf.Min(_until, Time.time + 0.6f);
                    }
                    if (Time.time >= _until) { _doing = Doing.Stand; _thinkIn = 0f; }
                    break;

                case Doing.Root:                  // feeling around in the turf
                    // About 0.3 times a second it turns a little, creeping on at 0.06.
                    if (_roll.NextDouble() < dt * 0.3) _yaw += ((float)_roll.NextDouble() - 0.5f) * 1.2f;
                    wish = new Vector2(Mathf.Cos(_yaw), Mathf.Sin(_yaw)) * 0.06f;
                    break;

                case Doing.Guard:
                    wish = Vector2.zero;
                    accel = 8f;
                    break;

                default:
                    if (_hasGoal && !Lying && _doing != Doing.Dying)
                    {
                        Vector2 d = _goal - At;
                        // Young ones more than 1.5 times breed.near from their mother trot, as do
                        // led ones more than 2 from their goal. The speed is capped at twice the
                        // distance, so at 0.2 away it moves at no more than 0.4.
                        float rate = breed.young && mother != null && d.magnitude > breed.near * 1.5f ? Trotting
                            : _errand.Led && d.magnitude > 2f ? Trotting : Walking;  // hurry a led one up
                        if (d.magnitude > 0.1f) wish = (d / d.magnitude) * Mathf.Min(rate, d.magnitude * 2f);
                        else { _hasGoal = false; Arrived(); }
                    }
                    break;
            }

            if (!Dead && !Lying)
            {
                foreach (Swine other in herd.members)
                {
                    if (other == null || other == this) continue;
                    Vector2 d = At - other.At;
                    float m = d.magnitude;
                    float bodies = Radius + other.Radius;
                    // Only bodies apart from one lying or dead, or from its own mother;
                    // from everyone else it keeps its own patch.
                    float clear = other.Lying || other.Dead || (breed.young && other == mother) ? bodies
                        : Mathf.Max(bodies, Mathf.Min(breed.space, other.breed.space));
                    if (m < clear && m > 0.0001f)
                    {
                        float weight = m < bodies ? 4f : 1.5f;
                        wish += (d / m) * ((clear - m) / clear) * Mathf.Max(Walking * weight, wish.magnitude * 0.5f);
                    }
                }
            }

            // With a zero wish it slows down through MoveTowards rather than stopping dead.
            if (Dead || Lying) wish = Vector2.zero;
            _v = Vector2.MoveTowards(_v, wish, accel * dt);
            if (_v.sqrMagnitude > 0.000001f) Move(_v * dt);

            // Trample the grass where it moves, unless wading.
            if (_v.sqrMagnitude > 0.01f && _depth < 0.05f)
                Grass.Tread(transform.position, breed.young ? 0.08f : 0.16f, Fowl.Screen(_v), dt);
        }

        void Gore(Character who, Vector2 way)
        {
            if (who == null || who.Health == null || breed.tusk <= 0f) return;
            AnimalHarm.Deal(this, breed.kind.ToString(), who, breed.tusk, Fowl.Screen(way).normalized, 40f, WoundKind.Stab);
        }

        /// <summary>
        /// Takes the first angle from Tries that Allowed accepts. A bent step also bends the
        /// velocity and keeps 90% of it. When every angle fails, the velocity drops to 30% and the
        /// blocked time grows; after 1.5 s a walker gives up its goal.
        /// </summary>
        void Move(Vector2 step)
        {
            Vector2 from = transform.position;
            foreach (float angle in Tries)
            {
                Vector2 s = angle == 0f ? step : (Vector2)(Quaternion.Euler(0f, 0f, angle) * step);
                Vector2 to = from + (Vector2)Fowl.Screen(s);
                if (!Allowed(from, to)) continue;
                transform.position = to;
                if (angle != 0f) _v = (Vector2)(Quaternion.Euler(0f, 0f, angle) * _v) * 0.9f;
                _stuck = Mathf.Max(0f, _stuck - Time.deltaTime);
                return;
            }

            _v *= 0.3f;
            _stuck += Time.deltaTime;
            if (_stuck > 1.5f && _doing == Doing.Walk) { _hasGoal = false; _wallowNext = false; _doing = Doing.Stand; return; }
            // Rooting into a wall: turn aside instead of grinding against it
            if (_doing == Doing.Root) _yaw += Mathf.PI * 0.5f;
        }

        /// <summary>
        /// A cell value of 3 or more on NavGrid blocks a step. Water blocks only when it is deeper
        /// than 0.25 and getting deeper, so an animal already in deep water can still wade out.
        /// </summary>
        bool Allowed(Vector2 from, Vector2 to)
        {
            if (NavGrid.At(to) >= 3) return false;
            if (WaterArea.All.Count > 0 && WaterArea.DepthAt(to) > 0.25f && WaterArea.DepthAt(to) > WaterArea.DepthAt(from)) return false;
            if (AnimalWays.Blocked(from, to, breed.young ? 0.08f : 0.15f, !_errand.Led)) return false;
            if (_errand.Led) return true;   // a led one goes where it is led
            // Stay within roam of home, wider when running or charging; a step back
            // towards home is always allowed.
            float range = herd.roam * (_doing == Doing.Flee || _doing == Doing.Charge ? 3f : 1.5f);
            float wasFrom = Vector2.Distance(Fowl.Ground(from), herd.Home);
            float toIt = Vector2.Distance(Fowl.Ground(to), herd.Home);
            return toIt <= range || toIt < wasFrom;
        }


        /// <summary>
        /// An unknown clip falls back to idle. The same clip is not restarted unless it is asked
        /// for once, which always restarts it.
        /// </summary>
        void Play(string name, bool once = false)
        {
            FowlArt.Clip c = _art.Get(name) ?? _art.Get("idle");
            if (c == _clip && !once) return;
            _clip = c;
            _frame = 0f;
            _oneShot = once ? name : null;
        }

        void Animate(float dt)
        {
            float move = _v.magnitude;
            // Guarding faces the threat, charging faces the target, and anything else faces its
            // own velocity, turning up to 360 degrees a second.
            Vector2 face = _doing == Doing.Guard ? _from - At : _doing == Doing.Charge ? _targetAt - At : _v;
            if (face.sqrMagnitude > 0.0004f && _doing != Doing.Root && _doing != Doing.Dying && _doing != Doing.Dead && !Lying)
            {
                float desired = Mathf.Atan2(face.y, face.x);
                _yaw = Mathf.MoveTowardsAngle(_yaw * Mathf.Rad2Deg, desired * Mathf.Rad2Deg, 360f * dt) * Mathf.Deg2Rad;
            }

            if (_oneShot == null)
            {
                string want = _doing == Doing.Dead ? "dead"
                    : _doing == Doing.Rest ? "rest"
                    : _doing == Doing.Sleep ? "sleep"
                    : _doing == Doing.Wallow ? "wallow"
                    : _doing == Doing.Root && move < 0.2f ? "root"
                    : _doing == Doing.Charge ? (_art.Has("charge") ? "charge" : "run")
                    : move > Trotting * 1.25f ? "run" : move > Walking * 1.35f ? "trot" : move > 0.05f ? "walk" : "idle";
                Play(want);
            }

            float fps = _clip.fps;
            if (_clip.speed > 0f)
                fps *= Mathf.Clamp(move / _clip.speed, 0.5f, _clip.name == "run" || _clip.name == "charge" ? 2.4f : 1.8f);
            _frame += fps * dt;

            if (_frame >= _clip.count)
            {
                if (_oneShot != null)
                {
                    string done = _oneShot;
                    _oneShot = null;
                    _frame = _clip.count - 1;
                    // A finished die becomes Dead, and a finished shake becomes Stand with an
                    // immediate Think; other one-shots hold their last frame.
                    if (done == "die") { _doing = Doing.Dead; Play("dead"); }
                    else if (done == "shake") { _doing = Doing.Stand; _thinkIn = 0f; }
                }
                else _frame = _clip.loop ? _frame % _clip.count : _clip.count - 1;
            }

            bool far;
            // State and frames keep advancing even when the sprite is not drawn.
            if (!World.BakedSheets.Drawn(transform.position, out far)) return;
            _body.sprite = World.BakedSheets.Frame(_art.body, look, _clip.baked, Mathf.FloorToInt(_frame), _art.Heading(_yaw), far);
            _shadow.enabled = _depth < 0.1f;
            Vector3 p = transform.position;
            _body.transform.position = new Vector3(Mathf.Round(p.x / Pixel) * Pixel, Mathf.Round(p.y / Pixel) * Pixel, p.z);
            _shadow.transform.position = _body.transform.position;
        }

        /// <summary>
        /// Builds a soft dark ellipse: pixels whose normalised distance squared is at most 1.05 get
        /// alpha 60, and the rest stay clear. The sprite uses 32 pixels per unit and is cached for
        /// reuse.
        /// </summary>
        static Sprite Shadow(int w, int h)
        {
            Sprite cached;
            if (Shadows.TryGetValue(w * 100 + h, out cached)) return cached;
            Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                hideFlags = HideFlags.DontSave
            };
            Color32[] px = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float nx = (x + 0.5f - w * 0.5f) / (w * 0.5f);
                    float ny = (y + 0.5f - h * 0.5f) / (h * 0.5f);
                    px[y * w + x] = nx * nx + ny * ny <= 1.05f ? new Color32(0, 0, 0, 60) : new Color32(0, 0, 0, 0);
                }
            t.SetPixelData(px, 0);
            t.Apply(updateMipmaps: false);
            cached = Sprite.Create(t, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 32f);
            Shadows[w * 100 + h] = cached;
            return cached;
        }


        static Environment.CritterSounds Sounds() { return Environment.CritterSounds.Get(); }
        /// <summary>
        /// Sounds every 6 to 20 s: never while sleeping, only 30% of the time while resting, and
        /// young ones squeal more quietly than grown ones grunt.
        /// </summary>
        void Grunt(float dt)
        {
            if ((_gruntIn -= dt) > 0f) return;
            _gruntIn = 6f + (float)_roll.NextDouble() * 14f;
            if (_doing == Doing.Sleep || (_doing == Doing.Rest && _roll.NextDouble() < 0.7)) return;
            Sound(breed.young ? Sounds()?.squeal : Sounds()?.grunt, breed.young ? 0.3f : 0.5f);
        }
        void Sound(UnityEngine.Audio.AudioResource sound, float volume = 1f)
        {
            // A missing sound, including when no CritterSounds is found, simply plays nothing.
            if (sound == null) return;
            Audio.AudioManager.SpawnSound(sound, transform.position, true, 12f, volume, true,
                breed.young ? 1.25f : 0.85f, breed.young ? 1.45f : 1.05f,
                1f, false, true, null, 1f, Audio.AudioBus.Ambience, false, false);
        }
    }
}
