namespace Animals
{
    using System.Collections.Generic;
    using Audio;
    using Core;
    using static Core.Enums;
    using Environment;
    using Net.Npcs;
    using Player;
    using UnityEngine;
    using UnityEngine.Audio;
    using World;

    public class Grazer : MonoBehaviour, ISimLodBody
    {
        /// The record this one mirrors, when a herd runs elsewhere.
        private AnimalPuppet _puppet;
        [System.NonSerialized] public GrazerBreed breed;
        [System.NonSerialized] public GrazerFlock flock;
        [System.NonSerialized] public string look;
        [System.NonSerialized] public Grazer mother;
        private FowlArt _art;
        private SpriteRenderer _body, _shadow;
        private Breakable _breaks;
        private System.Random _roll;

        private const float Pixel = 1f / 32f;
        public static readonly List<Grazer> Live = new();

        private enum Doing
        {
            Paw,
            Stand,
            Walk,
            Graze,
            Lie,
            Browse,
            Look,
            Flee,
            Butt,
            Dying,
            Dead
        }

        private Doing _doing = Doing.Stand;
        private float _until, _thinkIn, _stuck, _bleatIn, _rotAt = -1f;
        private Vector2 _v, _goal, _from;
        private bool _hasGoal;
        private float _fleeTurn;
        private Grazer _rival;
        private Character _target;
        private Vector2 _targetAt;
        private bool _landed;
        private FowlArt.Clip _clip;
        private float _frame;
        private string _oneShot;
        private float _yaw;
        private Vector2 _startleFrom;
        private float _lieAt = -1f, _startleAt = -1f;
        private AnimalErrand _errand;
        private bool _curious;
        private bool _lieNext;
        private static readonly float[] Tries = { 0, 25f, -25f, 50f, -50f, 80f, -80f, 120f, -120f };

        public bool IsPuppet => _puppet != null;

        public byte NetDoing => (byte)_doing;

        public Vector2 NetVelocity => Fowl.Screen(_v);

        public float NetYaw => _yaw;

        public bool NetFleeing => _doing is Doing.Flee or Doing.Butt;

        public float NetHealth => Dead ? 0f : _breaks != null ? _breaks.Left : 1f;

        public void BecomePuppet(AnimalPuppet puppet)
        {
            _puppet = puppet;
            Lod = null;
            // A startle still pending would keep LodEngaged true, and the copy never runs the
            // check that clears it.
            _startleAt = -1f;
            // The mirrored copy does not die from its own health; its death comes through the
            // record or NetKilled.
            if (_breaks != null) _breaks.health = float.PositiveInfinity;
        }

        /// Mirrors the replicated record, so the animal behaves like the one that remains.
        private void PuppetFrame()
        {
            // dt is capped at 0.05 s, so after a stall clips and timers advance by at most a
            // twentieth of a second.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            At = Fowl.Ground(transform.position);
            if (_puppet.Has)
            {
                AnimalPose pose = _puppet.Pose;
                _v = Fowl.Ground(pose.Velocity);
                // The replicated byte is capped at Dead, so a value past the last state is shown
                // as Dead and never as an undefined state.
                Become((Doing)Mathf.Min((int)pose.Doing, (int)Doing.Dead), _puppet.First);
                _puppet.First = false;
                // The record's heading is used only when almost still (under 0.02) or lying; while
                // moving, Animate turns it towards its velocity.
                if (_v.sqrMagnitude < 0.02f * 0.02f || Lying) _yaw = pose.Yaw;
            }
            if (_doing != Doing.Dead) Bleat(dt);
            Animate(dt);
        }

        /// Change what the record is doing, playing its beast's own call and animation.
        private void Become(Doing want, bool first)
        {
            // Dying only turns into Dead when the die clip ends in Animate, so a Dead report
            // arriving mid-fall does not cut the fall short.
            if (want == _doing || (_doing == Doing.Dying && want == Doing.Dead)) return;
            if (want is Doing.Dying or Doing.Dead)
            {
                // A copy that is already dead when its first record arrives shows the dead pose
                // without replaying the fall or the call.
                if (first && want == Doing.Dead)
                {
                    _doing = Doing.Dead;
                    Play("dead");
                    return;
                }
                _doing = Doing.Dying;
                _v = Vector2.zero;
                Play("die", true);
                Sound(Voice(), 1f);
                return;
            }
            if (want == Doing.Butt && _art.Has("butt")) Play("butt", true);
            _doing = want;
        }

        /// Make the sound of being hurt, without replaying the death.
        public void NetStruck()
        {
            Sound(Voice(), 0.8f);
        }

        /// Die as the owner of the record reports.
        public void NetKilled(Vector2 way)
        {
            Become(Doing.Dying, false);
        }

        public Vector2 At { get; private set; }

        public bool Dead => _doing is Doing.Dying or Doing.Dead;

        public Drops.Body DropBody => new(breed.kind.ToString(), !breed.male && !breed.young, breed.male, breed.young, false);

        public bool Lying => _doing == Doing.Lie;

        public float Radius => breed.length * .42f;

        /// Turn to `yaw`, in radians.
        public void Face(float yaw) { _yaw = yaw; }

        /// What the animal is being taken to do, and where it got to.
        public AnimalErrand Errand => _errand;

        /// Be shown something: go and look at `at` for `seconds`, then out again.
        public void Visit(Vector2 at, float seconds)
        {
            // A visit never replaces being led or held.
            if (Dead || _errand.Led || _errand.What == AnimalErrand.Kind.Hold) return;
            _errand = AnimalErrand.VisitTo(Fowl.Ground(at), seconds, false);
            _thinkIn = 0f;
        }

        /// Be held where it is, and stay steady for `seconds`.
        public void Hold(float seconds)
        {
            if (Dead) return;
            _errand = AnimalErrand.HoldFor(seconds);
            _hasGoal = false;
            _doing = Doing.Stand;
            _thinkIn = 0f;
        }

        /// Be led: at the leader's heel until let go.
        public void Follow(Transform leader)
        {
            if (Dead || leader == null) return;
            _errand = AnimalErrand.FollowBehind(leader);
            _thinkIn = 0f;
        }

        /// Let go, so the animal may go back to its grazing.
        public void LetGo()
        {
            _errand = default;
            _thinkIn = 0f;
        }

        /// Do what the errand says for this step; false once it is over.
        private bool DoErrand()
        {
            switch (_errand.Next(At, Radius, out Vector2 to))
            {
                case AnimalErrand.Step.Go:
                case AnimalErrand.Step.Hurry:
                    Go(to);
                    _doing = Doing.Walk;
                    return true;
                case AnimalErrand.Step.Stand:
                    _hasGoal = false;
                    _doing = Doing.Stand;
                    _until = Time.time + .4f;
                    return true;
                case AnimalErrand.Step.Eat:
                case AnimalErrand.Step.Sit:
                    _hasGoal = false;
                    _doing = Doing.Graze;
                    _until = _errand.Until;
                    return true;
                default:
                    // When the errand ends it is cleared and false returned, so Think carries on
                    // with ordinary behaviour in the same call.
                    _errand = default;
                    return false;
            }
        }

        /// Make one of this beast, and keep it with the flock.
        public static Grazer Make(GrazerFlock flock, GrazerKind kind, string look, Vector3 at, int seed, Grazer mother = null)
        {
            GrazerBreed breed = GrazerBreed.Of(kind);
            GameObject go = new GameObject($"{kind} ({look})");
            go.transform.SetParent(flock.transform, true);
            go.transform.position = at;
            Grazer g = go.AddComponent<Grazer>();
            g.breed = breed;
            g.flock = flock;
            g.look = look;
            g.mother = mother;
            // Its own generator from the seed, so its rolls repeat for a given seed;
            // Random.insideUnitCircle draws from Unity's shared one instead.
            g._roll = new System.Random(seed);
            g.Build();
            return g;
        }

        /// Fix the artwork, the body, the shadow, the place the blade meets,
        /// and the way it starts out.
        private void Build()
        {
            _art = FowlArt.Of(breed.sheet, "Beasts");
            /// Not every breed has every coat: back to a coat it has.
            if (_art != null && System.Array.IndexOf(_art.looks, look) < 0 && _art.looks.Length > 0)
                look = _art.looks[0];

            gameObject.AddComponent<UnityEngine.Rendering.SortingGroup>().sortingLayerName = "Default";
            GameObject bodyObject = new GameObject("Body");
            bodyObject.transform.SetParent(transform, false);
            _body = bodyObject.AddComponent<SpriteRenderer>();
            GameObject shadowObject = new GameObject("Shadow");
            shadowObject.transform.SetParent(transform, false);
            _shadow = shadowObject.AddComponent<SpriteRenderer>();
            // Cattle: calf 15×4, long adult (over 1.5) 31×7, else 25×7; others: young 9×3, adult
            // 17×5 pixels.
            _shadow.sprite = breed.cattle ? Shadow(breed.young ? 15 : breed.length > 1.5f ? 31 : 25, breed.young ? 4 : 7) : Shadow(breed.young ? 9 : 17, breed.young ? 3 : 5);
            _shadow.sortingOrder = -1;

            BoxCollider2D shape = gameObject.AddComponent<BoxCollider2D>();
            // A trigger, so it never pushes physically; movement goes only through Move and
            // Allowed.
            shape.isTrigger = true;
            shape.size = new Vector2(breed.length * .8f, breed.tall * .7f);
            shape.offset = new Vector2(0f, breed.tall * .4f);

            _breaks = gameObject.AddComponent<Breakable>();
            _breaks.health = breed.health;
            _breaks.material = HitMaterial.Flesh;
            _breaks.tall = breed.tall;
            _breaks.Struck += (_, _, way) => Struck(way);
            _breaks.Broke += (_, way) => Killed(way);

            At = Fowl.Ground(transform.position);
            // Starts facing the flock's drift, give or take 0.75 radians (about 43°).
            _yaw = Mathf.Atan2(flock.drift.y, flock.drift.x) + ((float)_roll.NextDouble() - .5f) * 1.5f;
            // Up to 0.6 s apart, so a flock made together does not think on the same frame.
            _thinkIn = (float)_roll.NextDouble() * .6f;
            _bleatIn = 5f + (float)_roll.NextDouble() * 25f;
            Play("idle");
            // A random start frame, so the herd does not animate in step.
            _frame = (float)_roll.NextDouble() * 8f;
        }

        public SimLod Lod { get; set; }

        /// Doing something a dormant one would look wrong to miss: pawing, fleeing,
        /// butting, dying, or about to be startled.
        public bool LodEngaged => _doing is Doing.Paw or Doing.Flee or Doing.Butt or Doing.Dying || _startleAt >= 0f;

        public float LodReach => 0f;

        private void OnEnable() { Live.Add(this); }
        private void OnDisable() { Live.Remove(this); }

        private void Update()
        {
            // Nothing runs until Make has set the breed and Build has found the art.
            if (breed == null || _art == null) return;
            if (_puppet != null) { PuppetFrame(); return; }
            float dt = Mathf.Min(Time.deltaTime, .05f);
            At = Fowl.Ground(transform.position);

            // The dead are handled before the dormancy check, so carcasses still get removed while
            // dormant.
            if (_doing == Doing.Dead)
            {
                if (_rotAt > 0f && Time.time > _rotAt) Destroy(gameObject);
                Animate(dt);
                return;
            }

            if (Lod != null && Lod.Dormant) return;

            if (_startleAt >= 0f && Time.time >= _startleAt)
            {
                _startleAt = -1f;
                // The delayed flee does not alarm the rest, so one startle does not set off a
                // chain through the flock.
                if (_doing is not (Doing.Flee or Doing.Butt or Doing.Dying)) Flee(_startleFrom, false);
            }

            if ((_thinkIn -= dt) <= 0f)
            {
                // Visible ones think every 0.3–0.55 s, unseen ones every 0.8 s.
                _thinkIn = _body.isVisible ? .3f + (float)_roll.NextDouble() * .25f : .8f;
                Think();
            }

            Steer(dt);
            Bleat(dt);
            Animate(dt);
            _breaks.ground = transform.position;
        }

        /// Square up to another of the flock for a short butting match.
        private void Spar(Grazer rival)
        {
            _doing = Doing.Butt;
            _rival = rival;
            _target = null;
            _targetAt = rival.At;
            _landed = false;
            _hasGoal = false;
            _until = Time.time + 2.5f;
        }

        /// Charge at `who`, last seen at `at`.
        private void ButtAt(Character who, Vector2 at)
        {
            _doing = Doing.Butt;
            _rival = null;
            _target = who;
            _targetAt = at;
            _landed = false;
            _hasGoal = false;
            _until = Time.time + 2.2f;
        }

        /// Decide what to do next.
        private void Think()
        {
            // A charge in progress is not interrupted before its time is up.
            if (Dead || (_doing == Doing.Butt && Time.time < _until)) return;

            /// Being held or led comes before anything the flock notices.
            if (_errand.What is AnimalErrand.Kind.Follow or AnimalErrand.Kind.Hold && DoErrand())
                return;

            if (_doing == Doing.Paw)
            {
                if (Time.time < _until) return;
                /// Done pawing: charge at what still bothers it, or calm down.
                if (flock.Worst(this, out GrazerFlock.Threat pawed, out float pawHow) && pawHow > 0f
                    && pawed.who != null && !pawed.known)
                {
                    ButtAt(pawed.who, pawed.at);
                    return;
                }
                _doing = Doing.Stand;
            }

            if (_doing == Doing.Flee)
            {
                // It keeps running while the flock's flee lasts, even after its own time is up.
                if (Time.time < Mathf.Max(_until, flock.fleeUntil)) return;
                /// Not back to the grass at once: look back the way the flock watches first.
                _doing = Doing.Look;
                _from = flock.watchFrom;
                // It looks back for at least 2 s, longer if the flock keeps watching.
                _until = Mathf.Max(flock.watchUntil, Time.time + 2f);
                return;
            }

            if (flock.Worst(this, out GrazerFlock.Threat threat, out float how))
            {
                float distance = Vector2.Distance(threat.at, At);
                if (how > 0f)
                {
                    // A charging breed always paws first and never flees from such a threat.
                    if (breed.charges && !threat.known && threat.who != null)
                    {
                        /// Paws the ground before it charges.
                        _doing = Doing.Paw;
                        _from = threat.at;
                        _hasGoal = false;
                        _until = Time.time + 2f + (float)_roll.NextDouble() * 1.5f;
                        Sound(Voice(), 1f);
                        return;
                    }

                    /// Close up, a butting breed may turn on it rather than run.
                    if (breed.butts && distance < 1f && !threat.known && threat.who != null && _roll.NextDouble() < .35)
                    {
                        ButtAt(threat.who, threat.at);
                        return;
                    }
                    Flee(threat.at, true);
                    return;
                }

                /// A grown goat may edge up to someone standing still a little way off.
                if (breed.goat && !breed.young && threat.still && !threat.known && distance > 1.4f && distance < 4.5f
                    && _doing is Doing.Stand or Doing.Graze && _roll.NextDouble() < .04)
                {
                    Go(threat.at + (At - threat.at).normalized * 1.1f);
                    _doing = Doing.Walk;
                    _from = threat.at;
                    _curious = true;
                    return;
                }

                // how above zero means flee; between -fear/2 and zero it only looks. E.g. fear 4
                // looks when how is above -2.
                if (how > -breed.fear * .5f && !threat.known
                    && _doing is Doing.Stand or Doing.Walk or Doing.Graze && !_curious)
                {
                    LookAt(threat.at);
                    return;
                }
            }

            if (_doing == Doing.Look && Time.time < _until) return;

            if (_errand.What == AnimalErrand.Kind.Visit && DoErrand())
                return;

            if (breed.young && mother != null && !mother.Dead)
            {
                if (mother.Lying)
                {
                    if (!Lying)
                    {
                        /// Down at the mother's side.
                        Go(mother.At + Side(mother) * (mother.Radius + Radius));
                        _doing = Doing.Walk;
                        _lieNext = true;
                    }
                    return;
                }
                if (Lying) { _doing = Doing.Stand; return; }
                if (Vector2.Distance(At, mother.At) > breed.near) { Go(mother.At + Random.insideUnitCircle * breed.near * .5f); _doing = Doing.Walk; return; }
            }

            if (flock.resting)
            {
                if (!Lying)
                {
                    /// Not all at once: each after a wait of its own.
                    if (_lieAt < 0f) _lieAt = Time.time + (float)_roll.NextDouble() * 15f;
                    if (Time.time >= _lieAt) LieHere();
                }
                return;
            }
            // Reset so the next rest draws a fresh wait.
            _lieAt = -1f;
            if (Lying)
            {
                /// Gets up now and then, not all at once.
                if (_roll.NextDouble() < .3) { _doing = Doing.Stand; _until = Time.time + 1f; }
                return;
            }

            /// Now and then, two of a butting breed standing close square up.
            if (breed.butts && _doing is Doing.Stand or Doing.Graze && _roll.NextDouble() < .004)
                foreach (Grazer rival in flock.members)
                    if (rival != null && rival != this && rival.breed.butts && !rival.Dead
                        && rival._doing is Doing.Stand or Doing.Graze
                        && Vector2.Distance(rival.At, At) < 3f)
                    {
                        Spar(rival);
                        // Both start together; the rival's own Think then leaves it alone until
                        // its time runs out.
                        rival.Spar(this);
                        return;
                    }

            /// Still busy with what it was doing.
            if (_doing is Doing.Stand or Doing.Graze or Doing.Browse && Time.time < _until) return;

            /// Still on its way.
            if (_doing == Doing.Walk && _hasGoal) return;

            /// Following the flock's leader.
            if (flock.Leading && !breed.young)
            {
                if (flock.leader == this) { Go(flock.leadTo); _doing = Doing.Walk; return; }

                /// Every so often, so the herd goes a little apart rather than in step,
                /// and not when already near where it is going.
                if (Vector2.Distance(At, flock.leadTo) > breed.near * .6f
                    && _roll.NextDouble() < (breed.goat ? .35 : .8))
                {
                    // Aims behind the leader, 1.5 spaces back from its heading, scattered a
                    // little.
                    Go(flock.leader.At - (flock.leadTo - flock.leader.At).normalized * breed.space * 1.5f
                        + Random.insideUnitCircle * breed.near * .4f);
                    _doing = Doing.Walk;
                    return;
                }
            }

            /// Staying with the rest of the flock.
            if (!breed.young)
            {
                Vector2 middle = flock.Middle(this);
                if (Vector2.Distance(At, middle) > breed.near)
                {
                    // Goes only halfway to the middle each time, so it closes in over several
                    // thinks.
                    Go(Vector2.Lerp(At, middle, .5f) + Random.insideUnitCircle * breed.near * .3f);
                    _doing = Doing.Walk;
                    return;
                }
            }

            // Curiosity is only cleared here, so a curious goat does not stop to look at the one
            // it approaches until it reaches Choose.
            _curious = false;

            Choose();
        }

        private void Choose()
        {
            // Adult goats: browse 12%, graze 58%, walk 22%, stand 8%. Others: graze 70%, walk 22%,
            // stand 8%.
            float r = (float)_roll.NextDouble();
            if (breed.goat && !breed.young && r < .12f)
            {
                _doing = Doing.Browse;
                _hasGoal = false;
                _until = Time.time + 3f + (float)_roll.NextDouble() * 5f;
                return;
            }
            if (r < .7f)
            {
                _doing = Doing.Graze;
                _hasGoal = false;
                _until = Time.time + 6f + (float)_roll.NextDouble() * 18f;
                return;
            }
            if (r < .92f)
            {
                /// Mostly the way the flock slowly drifts, with some freedom either way.
                Vector2 way = (flock.drift + Random.insideUnitCircle * (breed.goat ? 1.4f : .7f)).normalized;
                // A step of 0.6–3.1 units for goats, 0.6–2.1 for others.
                Go(At + way * (.6f + (float)_roll.NextDouble() * (breed.goat ? 2.5f : 1.5f)));
                _doing = Doing.Walk;
                return;
            }
            _doing = Doing.Stand;
            _hasGoal = false;
            _until = Time.time + 2f + (float)_roll.NextDouble() * 4f;
        }

        /// At the end of a walk: lie down, look at what it came to see, or stand.
        private void Arrived()
        {
            if (_lieNext)
            {
                _lieNext = false;
                LieHere();
                return;
            }
            if (_curious)
            {
                _doing = Doing.Look;
                _until = Time.time + 3f + (float)_roll.NextDouble() * 4f;
                return;
            }
            if (_doing == Doing.Walk)
            {
                _doing = Doing.Stand;
                _thinkIn = 0f;
            }
        }

        /// The way to the right of where `of` faces.
        private Vector2 Side(Grazer of)
        {
            // For yaw 0 (facing +x) this gives (0, -1), the right-hand side with y up.
            return new Vector2(Mathf.Cos(of._yaw - Mathf.PI / 2f), Mathf.Sin(of._yaw - Mathf.PI / 2f));
        }

        private void LieHere()
        {
            // Adults farther than 1.5 + 3 radii from the fold walk there first; the young lie
            // where they are.
            if (Night() && Vector2.Distance(At, flock.Fold) > 1.5f + Radius * 3f && !breed.young)
            {
                /// At night, somewhere near the fold rather than on one spot.
                Go(flock.Fold + Random.insideUnitCircle * (1f + Radius * 3f));
                _doing = Doing.Walk;
                _lieNext = true;
                return;
            }
            _hasGoal = false;
            _doing = Doing.Lie;
        }

        private static bool Night()
        {
            WorldClock clock = WorldClock.Instance;
            // Night runs from 0.3 h before nightStart until 0.5 h after dawnStart, across
            // midnight; with no clock it is never night.
            return clock != null && (clock.Hours >= clock.nightStart - .3f || clock.Hours < clock.dawnStart + .5f);
        }

        public void LookAt(Vector2 at)
        {
            if (Dead || _doing is Doing.Lie or Doing.Flee or Doing.Butt) return;
            _doing = Doing.Look;
            _from = at;
            _hasGoal = false;
            _until = Time.time + 2f + (float)_roll.NextDouble() * 2f;
        }

        /// Called when something went wrong somewhere else: after `after` seconds
        /// this one flees from `from`, unless it is busy by then.
        public void Startle(Vector2 from, float after)
        {
            if (Dead) return;
            // The first startle wins; any later one is ignored until it has fired.
            if (_doing is Doing.Flee or Doing.Butt || _startleAt >= 0f) return;
            _startleAt = Time.time + after;
            _startleFrom = from;
        }

        private void Flee(Vector2 from, bool raise)
        {
            bool fresh = _doing != Doing.Flee;
            _doing = Doing.Flee;
            _from = from;
            _hasGoal = false;
            _lieNext = _curious = false;

            /// Runs a short while at least before it may stop.
            _until = Time.time + 1.5f + (float)_roll.NextDouble();

            if (fresh)
            {
                // A turn of up to 20° either way, fixed for this flee.
                _fleeTurn = ((float)_roll.NextDouble() * 2f - 1f) * 20f;
                Sound(Voice(), .6f);

                /// Tell the rest of the flock.
                if (raise) flock.Alarm(from, this);
            }
        }

        private void Struck(Vector2 way)
        {
            if (Dead) return;
            Vector2 from = Fowl.Ground(_breaks.LastFrom);
            Sound(Voice(), 1f);

            /// A butting breed, still well enough, may turn on whoever is nearest.
            if (breed.butts && _breaks.Left > .3f && _roll.NextDouble() < .7)
            {
                Character who = Nearest(_breaks.LastFrom);
                if (who != null) { ButtAt(who, from); return; }
            }

            // Set to Stand first so Flee sees a fresh start even if it was already fleeing: a hit
            // always draws a new turn and a call, and alarms the flock again.
            _doing = Doing.Stand;
            Flee(from, true);
        }

        /// The living character nearest `at`, within reach.
        private static Character Nearest(Vector2 at)
        {
            Character near = null;
            // Only characters within 2.5 units count.
            float gap = 2.5f;
            foreach (Character p in Character.All)
            {
                if (p == null || !p.IsAlive) continue;
                float d = Vector2.Distance(p.transform.position, at);
                if (d < gap) { gap = d; near = p; }
            }
            return near;
        }

        private void Killed(Vector2 way)
        {
            _doing = Doing.Dying;
            _hasGoal = false;
            _v = Vector2.zero;
            Play("die", true);
            Sound(Voice(), 1f);

            /// The rest of the flock bolts.
            flock.Alarm(At, this);

            // The carcass is removed 900 s (15 minutes) after death.
            _rotAt = Time.time + 900f;

            /// The drops, and the carcass to be dressed.
            Drops.Fall(DropBody, transform.position, way, DropTable.When.Killed, .3f);
            Carcasses.Lay(this, DropBody);

        }

        private void Go(Vector2 to) { _goal = to; _hasGoal = true; _stuck = 0f; }

        private float Walking => _art.Get("walk")?.speed ?? .5f;
        private float Trotting => _art.Get("trot")?.speed ?? 1.2f;

        private void Steer(float dt)
        {
            Vector2 want = Vector2.zero;
            float change = 2f;
            bool moveOn = false;

            if (_doing == Doing.Flee)
            {
                /// Away from what scared it.
                Vector2 away = (At - _from).sqrMagnitude > .000001f ? (At - _from).normalized : Random.insideUnitCircle.normalized;
                /// Not in a straight line: each one turned a little its own way.
                away = Quaternion.Euler(0f, 0f, _fleeTurn) * away;
                // While the flock flees together, the flock's way leads and its own way away
                // counts 0.4.
                Vector2 seek = Time.time < flock.fleeUntil
                    ? (away * .4f + flock.fleeWay).normalized
                    : away;

                /// Back towards the flock once it has strayed from it.
                Vector2 middle = flock.Middle(this);
                // Beyond 4 radii from the middle it bends back; sheep and cattle more strongly
                // than goats.
                if (!breed.young && Vector2.Distance(middle, At) > Radius * 4f)
                    seek = (seek + (middle - At).normalized * (breed.goat ? .3f : .6f)).normalized;

                /// A young one runs to its mother.
                if (breed.young && mother != null && !mother.Dead && Vector2.Distance(At, mother.At) > .6f)
                    seek = (seek * .4f + (mother.At - At).normalized).normalized;

                want = seek * breed.flee;
                change = 12f;
                moveOn = true;
            }
            else if (_doing == Doing.Butt)
            {
                if (_rival != null && !_rival.Dead) _targetAt = _rival.At;
                else if (_target != null && !_landed) _targetAt = Fowl.Ground(_target.transform.position);
                Vector2 to = _targetAt - At;
                /// Close enough to land the blow.
                float reach = _rival != null ? Radius + _rival.Radius + .05f : breed.cattle ? .6f : .45f;
                if (!_landed && to.magnitude < reach)
                {
                    _landed = true;
                    Play("butt", true);
                    if (_target != null && _target.Health != null)
                        AnimalHarm.Deal(this, breed.kind.ToString(), _target, breed.blow, Fowl.Screen(to).normalized,
                            50f, WoundKind.Blunt);
                    /// It stops soon after landing.
                    _until = Mathf.Min(_until, Time.time + .8f);
                }
                want = _landed ? Vector2.zero
                    : (to.sqrMagnitude > .000001f ? to.normalized : Vector2.right)
                        * (breed.cattle ? breed.flee : Trotting * 1.5f);
                change = 10f;
                // After a charge it stands for 1.5 s before it thinks again.
                if (Time.time >= _until) { _doing = Doing.Stand; _until = Time.time + 1.5f; }
            }
            else if (_doing == Doing.Graze)
            {
                /// Drifts a very little with the herd.
                want = flock.drift * .04f;
            }
            else if (_doing is Doing.Paw or Doing.Lie or Doing.Browse or Doing.Look or Doing.Dying or Doing.Dead)
            {
                want = Vector2.zero;
                change = 6f;
            }
            else if (_hasGoal)
            {
                Vector2 to = _goal - At;
                float distance = to.magnitude;
                /// Trots to catch up: a young one far from its mother, a follower far
                /// from the leader, or one being led a long way.
                bool catchUp = breed.young && mother != null && distance > breed.near * 1.5f
                    || flock.Leading && flock.leader != this && distance > breed.near
                    || _errand.Led && distance > 2f;
                float top = catchUp ? Trotting : Walking;
                if (distance > .1f)
                    want = to / distance * Mathf.Min(top, distance * 2f);
                else
                { _hasGoal = false; Arrived(); }
            }

            /// Pushed apart from each other while up and about.
            if (!Dead && !Lying && _doing != Doing.Butt)
                foreach (Grazer other in flock.members)
                {
                    if (other == null || other == this) continue;
                    Vector2 sep = At - other.At;
                    float gap = sep.magnitude;
                    float minimum = Radius + other.Radius;

                    /// Only kept from touching while fleeing or walking, or next to one
                    /// lying, dead or its mother; otherwise given the breed's space.
                    float want2 = moveOn || other.Lying || other.Dead || (breed.young && other == mother)
                        || _doing == Doing.Walk
                        ? minimum
                        : Mathf.Max(minimum, Mathf.Min(breed.space, other.breed.space));
                    if (gap < want2 && gap > .0001f)
                    {
                        /// Harder when they overlap.
                        float severity = gap < minimum ? 4f : 1f;
                        want += (sep / gap) * ((want2 - gap) / want2) * Mathf.Max(Walking * severity, want.magnitude * .5f);
                    }
                }

            // Speed changes by at most `change` per second; a flee at speed 3 with change 12 takes
            // 0.25 s to reach.
            _v = Vector2.MoveTowards(_v, want, change * dt);
            if (_v.sqrMagnitude > .000001f)
                Move(_v * dt);
            // Grass is only trodden above a speed of 0.1.
            if (_v.sqrMagnitude > .01f)
                Grass.Tread(transform.position, breed.young ? .07f : .13f, Fowl.Screen(_v), dt);
        }

        private void Move(Vector2 step)
        {
            Vector2 from = transform.position;
            // Tries straight on first, then turns of 25°, 50°, 80° and 120° each way.
            foreach (float turn in Tries)
            {
                Vector2 trying = turn == 0 ? step : (Vector2)(Quaternion.Euler(0, 0, turn) * step);
                Vector2 to = from + (Vector2)Fowl.Screen(trying);
                if (Allowed(from, to))
                {
                    transform.position = to;
                    // A turned step also turns its velocity, losing 10%, so it slides along what
                    // blocks it.
                    if (turn != 0) _v = (Vector2)(Quaternion.Euler(0, 0, turn) * _v) * .9f;
                    _stuck = Mathf.Max(0f, _stuck - Time.deltaTime);
                    return;
                }
            }
            // Blocked every way: it loses 70% of its speed each frame.
            _v *= .3f;
            _stuck += Time.deltaTime;
            // A walk stuck for 1.5 s is given up.
            if (_stuck > 1.5f && _doing == Doing.Walk)
            {
                _hasGoal = false;
                _lieNext = _curious = false;
                _doing = Doing.Stand;
            }
        }

        private bool Allowed(Vector2 from, Vector2 to)
        {
            if (NavGrid.At(to) >= 3) return false;
            /// Not into water deeper than where it stands.
            if (WaterArea.All.Count > 0)
            {
                float depth = WaterArea.DepthAt(to);
                // It may enter water only up to 0.12 deep, or any water no deeper than where it
                // stands.
                if (depth > .12f && depth > WaterArea.DepthAt(from)) return false;
            }
            if (AnimalWays.Blocked(from, to, breed.young ? .08f : .14f, !_errand.Led)) return false;
            /// While led, it may go beyond the flock's range.
            if (_errand.Led) return true;
            float roam = flock.roam * (_doing == Doing.Flee ? 2.5f : 1.4f);
            float was = Vector2.Distance(Fowl.Ground(from), flock.Home);
            float now = Vector2.Distance(Fowl.Ground(to), flock.Home);
            // Past the roam range a step is only allowed towards home; fleeing stretches the range
            // to 2.5 times, otherwise 1.4.
            return now <= roam || now < was;
        }

        private void Play(string name, bool once = false)
        {
            FowlArt.Clip clip = _art.Get(name) ?? _art.Get("idle");
            // A one-shot plays again from its first frame even when it is the current clip.
            if (clip == _clip && !once) return;
            _clip = clip;
            _frame = 0f;
            _oneShot = once ? name : null;
        }

        private void Animate(float dt)
        {
            float speed = _v.magnitude;
            /// Facing what it is pawing at or looking at, the one it butts, or the way it moves.
            Vector2 facing = _doing is Doing.Paw or Doing.Look ? (_from - At)
                : _doing == Doing.Butt ? (_targetAt - At) : _v;
            // 0.0004 is 0.02 squared; a smaller facing leaves the heading as it is.
            if (facing.sqrMagnitude > .0004f && _doing is not (Doing.Lie or Doing.Dying or Doing.Dead))
            {
                /// Grazing keeps the heading it was walking in, so the herd does not
                /// swing round on the spot.
                if (_doing != Doing.Graze || speed > .02f)
                {
                    float wanted = Mathf.Atan2(facing.y, facing.x);
                    _yaw = Mathf.MoveTowardsAngle(_yaw * Mathf.Rad2Deg, wanted * Mathf.Rad2Deg, 300f * dt) * Mathf.Deg2Rad;
                }
            }

            if (_oneShot == null)
                Play(_doing switch
                {
                    Doing.Dead => "dead",
                    Doing.Lie => "lie",
                    Doing.Graze => "graze",
                    Doing.Browse => _art.Has("browse") ? "browse" : "idle",
                    Doing.Paw => _art.Has("paw") ? "paw" : "idle",
                    Doing.Butt when breed.cattle => "run",
                    _ => speed > Trotting * 1.3f ? "run" : speed > Walking * 1.4f ? "trot" : speed > .05f ? "walk" : "idle"
                });

            /// Frames go with how fast it moves against the clip's own pace.
            float fps = _clip.fps;
            // Pace is clamped to 0.5–1.8 times the clip's rate, up to 2.4 for run; moving at twice
            // the clip speed plays at 1.8.
            if (_clip.speed > 0f) fps *= Mathf.Clamp(speed / _clip.speed, .5f, _clip.name == "run" ? 2.4f : 1.8f);
            _frame += fps * dt;
            if (_frame >= _clip.count)
            {
                if (_oneShot != null)
                {
                    string done = _oneShot;
                    _oneShot = null;
                    // A finished one-shot holds on its last frame.
                    _frame = _clip.count - 1;

                    // This is the only place Dying becomes Dead.
                    if (done == "die")
                    {
                        _doing = Doing.Dead;
                        Play("dead");
                    }
                }
                else
                    _frame = _clip.loop ? _frame % _clip.count : (_clip.count - 1);
            }

            /// Only when it is drawn at all.
            bool near;
            // Timers and state above still advance when it is not drawn; only the sprite is
            // skipped.
            if (!BakedSheets.Drawn(transform.position, out near)) return;

            _body.sprite = BakedSheets.Frame(_art.body, look, _clip.baked, Mathf.FloorToInt(_frame), _art.Heading(_yaw), near);

            /// Snapped to whole pixels.
            Vector3 at = transform.position;
            _body.transform.position = new Vector3(
                Mathf.Round(at.x / Pixel) * Pixel,
                Mathf.Round(at.y / Pixel) * Pixel, at.z);
            _shadow.transform.position = _body.transform.position;
        }

        private static readonly Dictionary<int, Sprite> Shadows = new();

        /// The dark patch under the animal.
        private static Sprite Shadow(int w, int h)
        {
            // The key w*100+h is unique while h stays under 100.
            if (Shadows.TryGetValue(w * 100 + h, out Sprite sprite)) return sprite;
            Texture2D texture = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, hideFlags = HideFlags.DontSave };
            Color32[] pixels = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float dx = (x + .5f - w * .5f) / (w * .5f), dy = (y + .5f - h * .5f) / (h * .5f);
                    // The 1.05 threshold lets edge pixels into the ellipse; alpha 60 of 255.
                    pixels[y * w + x] = dx * dx + dy * dy <= 1.05f ? new Color32(0, 0, 0, 60) : new Color32(0, 0, 0, 0);
                }
            texture.SetPixelData(pixels, 0);
            texture.Apply(false);
            // 32 pixels per unit, matching Pixel, so a 31×7 shadow is about 0.97×0.22 units.
            sprite = Sprite.Create(texture, new Rect(0, 0, w, h), new Vector2(.5f, .5f), 32f);
            Shadows[w * 100 + h] = sprite;
            return sprite;
        }

        private static CritterSounds Sounds() => CritterSounds.Get();

        /// What this one makes: a cow its own note, goats theirs, a sheep its own.
        private AudioResource Voice()
        {
            CritterSounds sounds = Sounds();
            if (sounds == null) return null;
            if (breed.cattle) return sounds.moo;
            if (!breed.goat) return sounds.sheepBleat;
            return breed.young ? sounds.kidBleat : sounds.goatBleat;
        }

        private void Bleat(float dt)
        {
            bool separated = breed.young && mother != null && !mother.Dead
                && Vector2.Distance(At, mother.At) > breed.near * 2f;

            // The countdown runs four times as fast when separated from its mother, twice while
            // the flock is watching.
            if ((_bleatIn -= dt * (separated ? 4f : Time.time < flock.watchUntil ? 2f : 1f)) > 0f) return;
            _bleatIn = 10f + (float)_roll.NextDouble() * 30f;
            // Lying, 70% of due calls stay silent, but the timer still resets.
            if (Lying && _roll.NextDouble() < .7) return;
            Sound(Voice(), breed.young ? .35f : .45f);
        }

        private void Sound(AudioResource sound, float volume)
        {
            if (sound == null) return;

            /// Cattle carry further.
            AudioManager.SpawnSound(sound, transform.position, true, breed.cattle ? 20f : 12f, volume, true,
                breed.young ? 1.15f : breed.male ? .82f : .92f,
                breed.young ? 1.35f : breed.male ? .95f : 1.06f,
                1f, false, true, null, 1f, AudioBus.Ambience, false, false);
        }
    }
}
