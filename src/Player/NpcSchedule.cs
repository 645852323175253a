using System;
using System.Collections.Generic;
using Environment;
using Story;
using UnityEngine;
using World;

namespace Player
{
    /// <summary>What an NPC does across its day - asleep in their house at night, at work through the morning, round the
    /// inn in the evening - instead of hanging about or pacing a fixed patrol all day.
    /// The day is a list of blocks, each from an hour to an hour, each doing one thing once it gets there: stand at a
    /// place, wander about it, walk a road of points, stay inside.
    ///   Arrived is true once it is there, so patrol movement away from the place does not count as having left it.</summary>
    [RequireComponent(typeof(NpcBrain))]
    public class NpcSchedule : MonoBehaviour, INpcDay
    {
        [System.Serializable] public class Block
        {
            [Tooltip("Only when this holds - the weather, a story flag. Otherwise it is skipped and the block before carries on.")]
            [Pick, SerializeReference] public StoryCondition condition;

            [Tooltip("With a condition: it stops at End, and the block before it carries on. Off, it lasts until the next block starts.")]
            public bool ends;

            [Tooltip("What they say when the player talks to them during this block - empty for their usual talk.")]
            public Dialogue.DialogueScript talk;

            [Tooltip("Where that talk starts. Empty = the script's first node.")]
            [DialogueNode("talk")] public string talkNode;
            /// <summary>
            /// Hold finds a block by this name.
            /// </summary>
            public string name = "Work";

            /// <summary>
            /// Once wrapped, 24 and 0 are the same hour.
            /// </summary>
            [Tooltip("When it starts, in hours - 13.5 is half past one. It lasts until the next block starts."), Range(0f, 24f)] public float start = 8f;

            [Tooltip("When a block with a condition stops, in hours."), Range(0f, 24f)] public float end = 10f;

            [Tooltip("Where it goes and what it does there."), Pick, SerializeReference] public ScheduleActivity activity = new StandActivity();

            [Tooltip("Run when it gets there - say a line, pick something up, play a sound."), Pick, SerializeReference] public List<StoryAction> onArrive = new();
        }

        /// <summary>
        /// List order decides ties between blocks that start on the same hour.
        /// </summary>
        public List<Block> blocks = new();
        [Tooltip("Fraction of its top speed it walks between places."), Range(0.1f, 1f)] public float travelSpeed = 0.5f;

        [Tooltip("Sets off early enough to get there as the block starts, rather than leaving when it does.")]
        public bool leaveEarly = true;

        [Tooltip("Starts the game already where the time of day says it should be, instead of walking there from where it was placed.")]
        public bool startInPlace = true;

        [Tooltip("A jump of more game minutes than this - sleeping, a skip - puts it straight where it should be instead of walking."), Min(1)]
        public float jumpMinutes = 20f;

        public bool debugLog;

        /// <summary>The block it is on. Empty when between blocks or with none set.</summary>
        public Block Current { get; private set; }

        /// <summary>True once it has reached where the current block wants it.</summary>
        public bool Arrived { get; private set; }

        /// <summary>True while the day puts it somewhere rather than it walking there - at game start, or after the clock
        /// has jumped far forward.</summary>
        public bool Jumped { get; private set; }

        /// <summary>A story has paused the day - it is where the trigger left it and Resume puts it back on.</summary>
        public bool IsPaused { get; private set; }

        /// <summary>A story has pinned the day on one block's name. Null when none is. Only works over a block that has an
        /// activity.</summary>
        public string Held { get; private set; }

        public NpcBrain Brain { get; private set; }

        Vector2 _baseHome;
        bool _based;

        /// <summary>Where the NPC walks back to with no home - how it was placed - rather than the spot being used now:
        /// an activity at some other spot turns the brain's own home to that spot, so when the block ends the NPC walks
        /// back from wherever that left it standing.</summary>
        public Vector2 BaseHome => _based ? _baseHome : (Vector2)transform.position;

        /// <summary>The brain's wander radius and patrol at start, put back by RestoreBrain.</summary>
        public float BaseWander { get; private set; }
        public Transform[] BasePatrol { get; private set; }

        /// <summary>Fires each time the NPC arrives at a block and it begins, with the schedule and the block. Fires again
        /// if the same block is left and comes round again.</summary>
        public static event Action<NpcSchedule, Block> BlockStarted;

        void Awake()
        {
            Brain = GetComponent<NpcBrain>();
            // Recorded before any activity changes the brain's home. Until then, BaseHome follows
            // the transform.
            _baseHome = transform.position;
            _based = true;
            BaseWander = Brain.wanderRadius;
            BasePatrol = Brain.patrolPoints;
        }

        void OnEnable() { WorldClock.Advanced += OnAdvanced; }
        void OnDisable()
        {
            WorldClock.Advanced -= OnAdvanced;
            // Ends whatever the block was doing, so an NPC disabled while inside comes back
            // visible. Clearing Current makes the next enable choose a block afresh.
            Leave();
            Current = null;
        }

        void Start()
        {
            // Makes the first check warp it to the block for the current hour instead of walking
            // from where it was placed.
            if (startInPlace) _jumped = true;
        }

        void OnAdvanced(double from, double to)
        {
            // The step is compared directly with jumpMinutes. Only the deciding side marks a jump,
            // the same side that runs Tick.
            if (to - from > jumpMinutes && Net.Authority.Decides) _jumped = true;
        }

        bool _jumped;

        void Update() { using (BuildTimes.Time("NPC days")) Tick(); }

        void Tick()
        {
            // Only the side that decides runs the day.
            if (!Net.Authority.Decides) return;
            var clock = WorldClock.Instance;
            if (clock == null || IsPaused || Brain.IsScripted || blocks.Count == 0) return;

            // After a jump or while fast-forwarding it re-checks every frame, otherwise four times a second.
            bool now = _jumped || clock.IsFastForwarding;
            if (now || Time.time >= _nextCheck)
            {
                _nextCheck = Time.time + 0.25f;
                var wanted = Wanted(clock.Hours);
                // Also switches when the block is unchanged but a jump came before it was reached,
                // so the jump puts it in place instead of leaving it to walk.
                if (!ReferenceEquals(wanted, Current) || (_jumped && Current != null && !Arrived)) Switch(wanted, now);
                // Cleared after one check, so each jump warps once. A later long clock step sets
                // it again.
                _jumped = false;
            }

            if (Current == null) return;

            // Engaged elsewhere - leave it alone this frame.
            if (Brain.Engaged) return;

            if (!Arrived)
            {
                // The place is asked for every frame, so a Stand target that moves is followed on
                // the way there. Travel is only reissued when the brain is not already on an
                // errand.
                if (Near(Current.activity.PlaceFor(this))) Arrive();
                else if (!Brain.OnErrand) Brain.Travel(Current.activity.PlaceFor(this), travelSpeed);
            }
            else Current.activity.Tick(this, Time.deltaTime);
        }

        /// <summary>The block containing this hour. A block with a condition stops where its end comes - inside or out - and
        /// the block before it carries on; one whose condition fails is as if it were not there. Where two cover it, the
        /// one that started latest takes over.</summary>
        public Block BlockAt(float hour)
        {
            Block best = null;
            float bestAt = float.MaxValue;
            foreach (var b in blocks)
            {
                if (b?.activity == null) continue;
                if (!StoryCondition.Passes(b.condition)) continue;
                // Hours since this block last began, wrapped through midnight: at hour 2, a block
                // starting at 22 began 4 hours ago. The smallest value belongs to the block that
                // started latest.
                float ago = Mathf.Repeat(hour - b.start, 24f);
                if (Stopped(b, ago)) continue;
                // A strictly smaller ago wins. An equal one replaces the best only when Instead
                // says so, so list order settles any tie that is left.
                if (ago < bestAt || Instead(b, ago, best, bestAt)) { best = b; bestAt = ago; }
            }
            return best;
        }

        /// <summary>Whether a block has finished by how many hours ago it began - only ever so of one with a condition and
        /// ends turned on, which then stops where its end comes (round every day). Without it a block lasts until the next starts.</summary>
        public static bool Stopped(Block block, float ago) =>
            block.condition != null && block.ends && ago >= Mathf.Repeat(block.end - block.start, 24f);

        /// <summary>Two blocks starting on one hour - the one with a condition wins over one without. Two with conditions,
        /// or two without, keep the one listed first.</summary>
        static bool Instead(Block block, float at, Block best, float bestAt) =>
            best != null && Mathf.Approximately(at, bestAt) && block.condition != null && best.condition == null;


        /// <summary>The next block starting after this hour - for stepping from one to the next.</summary>
        public Block BlockAfter(float hour)
        {
            Block best = null;
            float bestIn = float.MaxValue;
            foreach (var b in blocks)
            {
                if (b?.activity == null || !StoryCondition.Passes(b.condition)) continue;
                float inHours = Mathf.Repeat(b.start - hour, 24f);
                // A block starting at this very hour (within 1e-4 of an hour) counts as the
                // current one, not the next, so stepping moves on past it.
                if (inHours <= 1e-4f) continue;
                if (inHours < bestIn || Instead(b, inHours, best, bestIn)) { best = b; bestIn = inHours; }
            }
            return best;
        }

        /// <summary>The block this hour lands in - what the plan for the day gives a villager to do at this hour.</summary>
        Block Wanted(float hour)
        {
            // Any index outside the list, including -1, means no block.
            int at = NpcMinds.Day(Brain, this, hour);
            return at >= 0 && at < blocks.Count ? blocks[at] : null;
        }

        int INpcDay.HeldBlock
        {
            get
            {
                // Matches by name, only among blocks that have an activity. With repeated names
                // the first listed wins. A name that matches none gives -1.
                if (Held == null) return -1;
                for (int i = 0; i < blocks.Count; i++)
                    if (blocks[i] != null && blocks[i].name == Held && blocks[i].activity != null) return i;
                return -1;
            }
        }

        int INpcDay.BlockAt(float hour) => IndexOf(BlockAt(hour));
        int INpcDay.BlockAfter(float hour) => IndexOf(BlockAfter(hour));
        bool INpcDay.LeaveEarly => leaveEarly;
        int INpcDay.CurrentBlock => IndexOf(Current);
        float INpcDay.HoursUntil(int block, float hour) =>
            block >= 0 && block < blocks.Count ? Mathf.Repeat(blocks[block].start - hour, 24f) : 0f;
        float INpcDay.TravelMinutes(int block) =>
            block >= 0 && block < blocks.Count && blocks[block]?.activity != null ? TravelMinutes(blocks[block].activity.PlaceFor(this)) : 0f;

        int IndexOf(Block block) => block == null ? -1 : blocks.IndexOf(block);

        /// <summary>Game minutes to reach a place at the speed it would walk - the straight distance stretched by 1.3 for
        /// the path not being straight, plus a minute.</summary>
        float TravelMinutes(Vector2 place)
        {
            var clock = WorldClock.Instance;
            // The speed floor of 0.1 keeps a zero speed from dividing by zero. Worked example: 10
            // units at maxSpeed 4 and travelSpeed 0.5 is 10 × 1.3 / 2 = 6.5 seconds. At 1 game
            // minute per second and a multiplier of 1, that becomes 6.5 + 1 = 7.5 minutes.
            return Vector2.Distance(transform.position, place) * 1.3f
                   / Mathf.Max(0.1f, Brain.maxSpeed * travelSpeed)
                   * clock.minutesPerSecond * clock.SpeedMultiplier + 1f;
        }

        void Switch(Block block, bool jump)
        {
            // Leave runs while Current is still the old block, so the old block's End and arrive
            // sequence are the ones that get stopped.
            Leave();
            Current = block;
            Arrived = false;
            if (debugLog) Debug.Log($"[Schedule] {name}: {(block != null ? block.name : "nothing")}{(jump ? " (jumped)" : "")}", this);

            if (block == null)
            {
                // With no block, it stops walking and goes back to its own home, wander radius and
                // patrol.
                Brain.CancelTravel();
                RestoreBrain();
                return;
            }
            if (jump)
            {
                Brain.CancelTravel();
                Warp(block.activity.PlaceFor(this));
                // Jumped is true only across this Arrive, so Begin can tell a warp from a walk.
                // UseSpotActivity passes it on to the brain.
                Jumped = true;
                Arrive();
                Jumped = false;
            }
            else Brain.Travel(block.activity.PlaceFor(this), travelSpeed);
        }

        StoryEvent _host;
        StoryContext _run;

        void Arrive()
        {
            // Arrived must be true whenever Begin has run, because Leave calls End only when it
            // is.
            Arrived = true;
            Brain.CancelTravel();
            Current.activity.Begin(this);

            // What its day does when it gets there: say a line, pick something up, play a sound.
            if (Current.onArrive != null && Current.onArrive.Count > 0)
            {
                // One hidden StoryEvent is added the first time a block has arrive actions, and it
                // is reused after that.
                if (_host == null)
                {
                    _host = gameObject.AddComponent<StoryEvent>();
                    _host.hideFlags = HideFlags.HideInInspector;
                    _host.maxRuns = 0;
                }
                // Each arrival gets a fresh context. The previous one was cancelled in Leave.
                _run = new StoryContext(_host);
                _run.Start(_run.RunSequence(Current.onArrive));
            }
            BlockStarted?.Invoke(this, Current);
        }

        void Leave()
        {
            // Stops the arrive actions of the block being left, so they don't carry on into the
            // next one.
            _run?.Cancel();
            _run = null;
            // End only ever pairs with a Begin: a block left before it was reached gets no End.
            if (Current != null && Arrived) Current.activity.End(this);
        }

        /// <summary>Start the current block over from where the NPC stands now - begin at once if already there, otherwise
        /// walk back to it.</summary>
        public void Redo()
        {
            if (Current == null) return;
            Leave();
            Arrived = false;
            if (Near(Current.activity.PlaceFor(this))) Arrive();
            else Brain.Travel(Current.activity.PlaceFor(this), travelSpeed);
        }

        /// <summary>
        /// Reach is twice the brain's arrive distance plus 0.1, so an arrive distance of 0.5 gives
        /// 1.1. UseSpotActivity.Tick uses the same reach.
        /// </summary>
        bool Near(Vector2 place) => Brain.Away(place) <= Brain.arriveDistance * 2f + 0.1f;

        /// <summary>Put it straight at a place, moved onto the navmesh when it can be.</summary>
        void Warp(Vector2 place)
        {
            // If no navmesh point is found, the raw place is used.
            if (Core.NavPath.TryPlaceOnMesh(place, out var onMesh, 1.5f)) place = onMesh;
            var body = GetComponent<Rigidbody2D>();
            // The body and the transform are both moved, and velocity is zeroed, so the body
            // neither pulls it back toward the old spot nor carries it on from there.
            if (body != null) { body.position = place; body.linearVelocity = Vector2.zero; }
            transform.position = new Vector3(place.x, place.y, transform.position.z);
        }

        /// <summary>Put the brain back to how it was placed - its own home, wander radius and patrol.</summary>
        public void RestoreBrain()
        {
            Brain.SetHome(BaseHome);
            Brain.wanderRadius = BaseWander;
            Brain.SetPatrol(BasePatrol);
        }

        /// <summary>A story has stopped this NPC doing its day - it stands where the trigger left it until Resume. Ends whatever the current block was doing.</summary>
        public void Pause()
        {
            // Same teardown as OnDisable. Current stays null because Tick returns early while
            // paused.
            IsPaused = true;
            Leave();
            Current = null;
            Brain.CancelTravel();
        }

        /// <summary>Give it back afterwards - the day is checked again at once, and no block is held to.</summary>
        public void Resume()
        {
            IsPaused = false;
            Held = null;
            // Zero makes the next check due at once, so the day is read again on the next Update.
            _nextCheck = 0;
        }

        /// <summary>Hold the NPC on one block, by name, until Resume - whatever hour it is - rather than moving on to the next once the hour comes round.</summary>
        public void Hold(string block)
        {
            // Holding also unpauses. The held name is exposed through HeldBlock.
            IsPaused = false;
            Held = block;
            _nextCheck = 0;
        }

        float _nextCheck;

        void OnDrawGizmosSelected()
        {
            foreach (var b in blocks) b?.activity?.DrawGizmos(transform.position);
        }
    }

    /// <summary>
    /// PlaceFor is asked every frame while travelling, and its answer may move. Begin runs on
    /// arrival, Tick runs every frame after that, and End runs only if Begin did.
    /// </summary>
    [System.Serializable] public abstract class ScheduleActivity : IStoryPiece
    {
        public abstract Vector2 PlaceFor(NpcSchedule schedule);
        public virtual void Begin(NpcSchedule schedule) { }
        public virtual void Tick(NpcSchedule schedule, float dt) { }
        public virtual void End(NpcSchedule schedule) { }
        public virtual string Describe() => null;

        /// <summary>True for an activity that is free time rather than work.</summary>
        public virtual bool Leisure => false;

        public virtual bool Hushed => false;

        public virtual void DrawGizmos(Vector3 owner) { }
    }

    /// <summary>Stand at a place - a counter, a chair, a bed - facing a way, until the block ends.
    /// The place is either an object in the world, which it goes to and follows if it moves (a barrel, a crate), or a point
    /// typed in - so a guard's post does not need a marker set out for it first.</summary>
    [System.Serializable]
    [StoryMenu("NPC/Stand")]
    public class StandActivity : ScheduleActivity
    {
        [Tooltip("Stands here when set, and follows it if it moves. Empty, it uses the place below.")]
        public Transform at;
        [WorldPoint("at")] public Vector2 place;
        public Core.Enums.Dir facing = Core.Enums.Dir.Down;

        public Vector2 Place => at != null ? (Vector2)at.position : place;

        /// <summary>
        /// Any direction other than Up, Left or Right faces down.
        /// </summary>
        public static Vector2 Direction(Core.Enums.Dir dir) =>
            dir == Core.Enums.Dir.Up ? Vector2.up : dir == Core.Enums.Dir.Left ? Vector2.left : dir == Core.Enums.Dir.Right ? Vector2.right : Vector2.down;
        public override Vector2 PlaceFor(NpcSchedule schedule) => Place;
        public override void Begin(NpcSchedule schedule)
        {
            var brain = schedule.Brain;
            // Wander and patrol are cleared so it stays on the spot.
            brain.SetHome(Place);
            brain.wanderRadius = 0;
            brain.SetPatrol((Transform[])null);
            brain.SetIdleFacing(Direction(facing));
        }
        public override void Tick(NpcSchedule schedule, float dt)
        {
            if (at != null) schedule.Brain.SetHome(at.position);
            // Facing is put back every frame unless the brain is looking around.
            if (!schedule.Brain.LookingAround) schedule.Brain.SetIdleFacing(Direction(facing));
        }
        public override string Describe() => $"Stand, facing {facing.ToString().ToLowerInvariant()}";
    }

    /// <summary>Stand guard at a place, facing a way.</summary>
    [System.Serializable]
    [StoryMenu("NPC/Stand Guard")]
    public class GuardActivity : StandActivity
    {
        public override string Describe() => $"Stand guard, facing {facing.ToString().ToLowerInvariant()}";
    }

    /// <summary>Wander about a place at liberty.</summary>
    [System.Serializable]
    [StoryMenu("NPC/Wander")]
    public class WanderActivity : ScheduleActivity
    {
        [WorldPoint(null)] public Vector2 place;
        [Tooltip("How far from the spot it strolls."), Min(0)] public float radius = 2f;

        public override Vector2 PlaceFor(NpcSchedule schedule) => place;
        public override void Begin(NpcSchedule schedule)
        {
            var brain = schedule.Brain;
            brain.SetHome(place);
            brain.wanderRadius = radius;
            brain.SetPatrol((Transform[])null);
        }
        public override string Describe() => $"Wander within {radius:0.#}";
        public override bool Leisure => true;
    }

    /// <summary>Walk a road - a loop of points - until the block ends.</summary>
    [System.Serializable]
    [StoryMenu("NPC/Patrol")]
    public class PatrolActivity : ScheduleActivity
    {
        [Tooltip("Walked in order, looping. It starts at the first.")]
        [WorldPoint(null)] public List<Vector2> points = new();

        /// <summary>
        /// With no points it uses where it stands, so it arrives at once.
        /// </summary>
        public override Vector2 PlaceFor(NpcSchedule schedule) => points.Count > 0 ? points[0] : (Vector2)schedule.transform.position;
        public override void Begin(NpcSchedule schedule)
        {
            var brain = schedule.Brain;
            brain.SetHome(PlaceFor(schedule));
            brain.SetPatrol(points.ToArray());
        }
        public override void End(NpcSchedule schedule) => schedule.Brain.SetPatrol((Vector2[])null);
        public override string Describe() => $"Patrol {points.Count} points";
    }

    /// <summary>Go inside - vanish somewhere - until the block ends.</summary>
    [System.Serializable]
    [StoryMenu("NPC/Go Inside")]
    public class InsideActivity : ScheduleActivity
    {
        [Tooltip("The door it goes in by, and comes back out of.")]
        [WorldPoint(null)] public Vector2 door;

        [System.NonSerialized] Rigidbody2D _body;

        public override Vector2 PlaceFor(NpcSchedule schedule) => door;
        public override void Begin(NpcSchedule schedule)
        {
            var brain = schedule.Brain;
            brain.Occupy();
            brain.SetHome(door);
            brain.StowTorch();

            // Hidden for real - renderers and colliders off - so nothing of it is left standing for the player to
            // see or trip over.
            foreach (var r in brain.GetComponentsInChildren<Renderer>())
                if (r.enabled) { r.enabled = false; _hiddenRenderers.Add(r); }
            foreach (var c in brain.GetComponentsInChildren<Collider2D>())
                if (c.enabled) { c.enabled = false; _hiddenColliders.Add(c); }

            // Physics off too, so its body stays put while it is hidden.
            _body = brain.GetComponent<Rigidbody2D>();
            if (_body != null) _body.simulated = false;
        }
        public override void End(NpcSchedule schedule)
        {
            // Parts destroyed in the meantime are skipped.
            foreach (var r in _hiddenRenderers) if (r != null) r.enabled = true;
            foreach (var c in _hiddenColliders) if (c != null) c.enabled = true;
            _hiddenRenderers.Clear();
            _hiddenColliders.Clear();
            if (_body != null) _body.simulated = true;

            // The outdoors activity sets the place to walk to when it begins - always after this one ends - so it isn't reset.
            schedule.Brain.Deoccupy();
        }
        public override string Describe() => "Go inside";

        [System.NonSerialized] readonly List<Renderer> _hiddenRenderers = new();
        [System.NonSerialized] readonly List<Collider2D> _hiddenColliders = new();
    }

    /// <summary>Be out and about, at leisure, until the block ends - around the place below, or around where it was
    /// placed.</summary>
    [System.Serializable]
    [StoryMenu("NPC/Free")]
    public class FreeActivity : ScheduleActivity
    {
        [Tooltip("Does as it likes around the place below. Off, around its own home - where it was placed.")]
        public bool atPlace;

        [WorldPoint(null)] public Vector2 place;
        public override Vector2 PlaceFor(NpcSchedule schedule) => atPlace ? place : schedule.BaseHome;
        public override void Begin(NpcSchedule schedule)
        {
            // Starts from how it was placed, then moves only the home when atPlace is on.
            schedule.RestoreBrain();
            if (atPlace) schedule.Brain.SetHome(place);
        }
        public override string Describe() => atPlace ? "Free, around here" : "Free, around home";
        public override bool Leisure => true;
    }

    /// <summary>Go take a spot and sit at it, works through the block - a forge, a desk, a chair.
    /// If it is taken when it gets there, stands by waiting until it frees, then it sits down too.
    /// When the block ends, it gets up and its normal day carries on.</summary>
    [System.Serializable]
    [StoryMenu("NPC/Use Spot")]
    public class UseSpotActivity : ScheduleActivity
    {
        [Tooltip("The chair, bed, anvil, wall it goes to. Taken by somebody else when it gets there, it waits by it.")]
        public Spot spot;

        [System.NonSerialized] float _nextTry;
        public override Vector2 PlaceFor(NpcSchedule schedule) => spot != null ? spot.Approach : (Vector2)schedule.transform.position;
        public override void Begin(NpcSchedule schedule)
        {
            var brain = schedule.Brain;
            brain.SetHome(PlaceFor(schedule));
            brain.wanderRadius = 0;
            brain.SetPatrol((Transform[])null);
            // Jumped is true only when this block was entered by a warp.
            brain.UseSpot(spot, schedule.Jumped);
            _nextTry = Time.time + 2f;
        }

        /// <summary>Retry a taken spot every two seconds - somebody may well get up and there be a free one.
        /// Only while it is idle with no target; if it has strayed from the approach it walks back there first.</summary>
        public override void Tick(NpcSchedule schedule, float dt)
        {
            var brain = schedule.Brain;
            if (spot == null || brain.OnSpot || Time.time < _nextTry) return;
            // The timer is reset before the idle check, so a busy brain is tried again two seconds
            // later rather than every frame.
            _nextTry = Time.time + 2f;
            if (brain.Current != NpcBrain.State.Idle || brain.Target != null) return;

            // Same reach as NpcSchedule's Near. Outside it, the NPC walks back to the approach
            // before trying the spot.
            if (Vector2.Distance(brain.transform.position, spot.Approach) > brain.arriveDistance * 2f + 0.1f)
                brain.Travel(spot.Approach, schedule.travelSpeed);
            else brain.UseSpot(spot, false);
        }

        public override void End(NpcSchedule schedule) => schedule.Brain.LeaveSpot(false);
        public override string Describe() => spot != null ? $"Use {spot.name}" : "Use a spot";

        public override void DrawGizmos(Vector3 owner)
        {
            if (spot == null) return;
            Gizmos.color = new Color(0.45f, 0.85f, 1f, 0.5f);
            Gizmos.DrawLine(owner, spot.Approach);
        }
    }
}
