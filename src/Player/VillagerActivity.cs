using UnityEngine;

namespace Player
{
    /// Villager's actual day (VillageDay): a queue of hobby moments or chores for one part of the day.
    [System.Serializable]
    public sealed class VillagerActivity : ScheduleActivity
    {
        [System.NonSerialized] readonly Villager _who;                // the actor whose day this is
        [System.NonSerialized] readonly VillageDay.Part _part;     // which day moment
        [System.NonSerialized] VillageDay.Choice _choice;          // the hobby/chore/stay point in play
        [System.NonSerialized] VillageDay.Choice _last;          // the one just finished, to pick a different next
        [System.NonSerialized] bool _redoing;                    // Redo is ours; the resulting End must not mark stale
        [System.NonSerialized] bool _upstairs;                   // the live piece was upstairs; the next pick goes there
        [System.NonSerialized] int _stint;
        [System.NonSerialized] float _nextLook;
        [System.NonSerialized] InsideActivity _inside;
        /// <summary>
        /// Starts stale so the first PlaceFor draws a choice rather than reusing a null one.
        /// </summary>
        [System.NonSerialized] bool _stale = true;
        // Time the wait for a missing or taken piece started (<see cref="Live"/>). -1 is idle.
        [System.NonSerialized] float _waiting = -1;

        public VillagerActivity(Villager who, VillageDay.Part part) { _who = who; _part = part; }

        /// Restore constructor.
        VillagerActivity() { }

        // What they are on about right now, by their own words.
        // "" until a choice is picked
        public string Doing => _choice == null ? "" : _choice.What;
        public override bool Leisure => _choice != null && _choice.Kind == VillageDay.Choice.How.Wander;
        public override bool Hushed => _choice != null && _choice.What == "at Mass";

        /// A stale or missing choice is redrawn from a fresh stint; otherwise the current pick is reused.
        public override UnityEngine.Vector2 PlaceFor(NpcSchedule schedule)
        {
            // Set by an End that was not our own Redo: the next visit starts a fresh stint,
            // forgetting the previous pick.
            if (_stale || _choice == null)
            {
                _stint = 0; _last = null;
                _choice = VillageDay.Pick(_who, _part, _stint, _last);
                _stale = false;
            }
            return _choice.At;
        }

        public override void Begin(NpcSchedule schedule)
        {
            var brain = schedule.Brain;
            var c = _choice;
            if (c == null) return;
            brain.SetPatrol((Vector2[])null);
            brain.SetHome(c.At);
            brain.wanderRadius = c.Kind == VillageDay.Choice.How.Wander ? c.Radius : 0f;
            _waiting = -1f;
            // Staggers the first look so villagers beginning together do not all tick on the same
            // frame.
            _nextLook = Time.time + Random.Range(0.5f, 1.5f);
            switch (c.Kind)
            {
                case VillageDay.Choice.How.Spot:
                    brain.SetIdleFacing(c.Facing);
                    // A jump into this activity passes Jumped as instant, so the seat can be taken
                    // without the walk.
                    Settle(schedule, schedule.Jumped);
                    break;
                case VillageDay.Choice.How.Stand:
                    // Keep watch, look it over.
                    brain.SetIdleFacing(c.Facing);
                    break;
                case VillageDay.Choice.How.Inside:
                    // Through the door, to the job, back out.
                    if (_inside == null) _inside = new InsideActivity();
                    _inside.door = c.At;
                    _inside.Begin(schedule);
                    break;
            }
        }

        public override void Tick(NpcSchedule schedule, float dt)
        {
            // Looks are throttled to every 1.2–2 s; between them Tick does nothing.
            if (_choice == null || Time.time < _nextLook) return;
            _nextLook = Time.time + Random.Range(1.2f, 2f);
            var brain = schedule.Brain;

            // A passed deadline or rain on an outdoor choice both roll on through Again.
            if (VillageDay.Now >= _choice.Until || (_choice.Outdoors && VillageDay.Wet)) { Again(schedule); return; }  // out of the rain; next choice

            switch (_choice.Kind)
            {
                case VillageDay.Choice.How.Spot:
                    Settle(schedule, false);
                    break;
                case VillageDay.Choice.How.Stand:
                    // Don't overwrite a glance around.
                    if (!brain.LookingAround) brain.SetIdleFacing(_choice.Facing);
                    break;
            }
        }

        public override void End(NpcSchedule schedule)
        {
            // Inside choices hand their exit to the inside activity; every other kind leaves its
            // spot.
            var ending = _redoing ? _last : _choice;
            if (ending != null && ending.Kind == VillageDay.Choice.How.Inside) _inside?.End(schedule);
            else schedule.Brain.LeaveSpot(false);
            // Our own refreshes are transitions, not expiries: keep the choice and its deadline.
            if (!_redoing) _stale = true;
        }

        // The status line names what they are actually on about, not just their part of the day
        public override string Describe() => _choice == null ? _part.ToString() : _choice.What;

        /// Out of the current choice and on to another, unless the pick lands the same one
        /// (then only its deadline moves).
        void Again(NpcSchedule schedule)
        {
            _last = _choice;
            _stint++;
            // An upstairs flag from Settle makes the next pick go through Upstairs instead of the
            // stint draw.
            var next = _upstairs ? VillageDay.Upstairs(_who, _last) : VillageDay.Pick(_who, _part, _stint, _last);
            _upstairs = false;
            // The same choice again: no Redo and no End/Begin, just a later deadline.
            if (next.Same(_last)) { _choice.Until = next.Until; return; }
            _choice = next;
            // Redo runs End; without this flag End would mark stale, and PlaceFor would throw the
            // new choice away for a stint-0 draw.
            _redoing = true;
            schedule.Redo();
            _redoing = false;
        }

        // Claim the point once there: walk to a piece that is further away, slide back onto the one they
        // already hold, or wait a while for one that is missing or taken before giving up the choice.
        void Settle(NpcSchedule schedule, bool instant)
        {
            var brain = schedule.Brain;
            // Only an idle brain with no target and no errand may be steered; otherwise settling
            // waits for the next look.
            if (brain.Current != NpcBrain.State.Idle || brain.Target != null || brain.OnErrand) return; 
            Spot live = Live(brain, out var taken);
            if (live == null)
            {
                // No piece yet for a house-made room: give it a few seconds to appear.
                if (!taken && _choice.Place == null && _choice.Own == null && HouseMade())
                {
                    // The first miss only starts the clock; 8 s later the deadline is set to now,
                    // so the next Tick moves on.
                    if (_waiting < 0) { _waiting = Time.time; return; }
                    if (Time.time - _waiting > 8f) { _waiting = -1; _choice.Until = VillageDay.Now; }
                    return;
                }
                if (!taken)
                {
                    // Nothing found and nothing taken: no wait is kept and the choice stays,
                    // retried at the next look.
                    _waiting = -1;
                    return;
                }
                // A taken piece gets a longer bound of its own.
                if (_waiting < 0) { _waiting = Time.time; return; }
                // Same as above but with 25 s before the choice is given up.
                if (Time.time - _waiting > 25f) { _waiting = -1; _choice.Until = VillageDay.Now; }
                return;
            }
            _waiting = -1;
            // An upstairs piece ends this choice now; the flag steers the next pick upstairs.
            if (Upstairs(live)) { _upstairs = true; _choice.Until = VillageDay.Now; return; }
            if (brain.OnSpot && brain.SpotUser.Spot == live)
            {
                // Already on it but drifted off its approach point
                if (Vector2.Distance(brain.transform.position, live.Approach) > 0.6f) brain.LeaveSpot(true);
                return;
            }
            // Further than an arm's length: the piece becomes home and they walk there.
            if (brain.Away(live.Approach) > brain.arriveDistance * 2 + 0.1f)
            {
                brain.SetHome(live.Approach);
                brain.Travel(live.Approach, schedule.travelSpeed);
                return;
            }
            brain.UseSpot(live, instant || brain.Far);
        }

        // The live piece to claim, and whether it is taken by someone else. An owned piece or a resolved
        // Place goes exact; a household's Seats is a search (<see cref="Seat"/>); otherwise the nearest
        // piece of the task (<see cref="Near"/>).
        Spot Live(NpcBrain brain, out bool taken)
        {
            var c = _choice;
            taken = false;
            if (c.Own == null && c.Place == null && brain.OnSpot)
            {
                Spot here = brain.SpotUser.Spot;
                // Keep the piece they already sit on when it still fits the choice.
                if (here != null && (c.Seats != null ? IsSeat(here, c.Seats, brain) : here.task == c.Task && (here.Approach - c.At).sqrMagnitude < 12.25f))
                    return here;
            }
            var live = c.Own != null ? c.Own
                     : c.Place != null ? Spot.Find(c.Place.Id)
                     : c.Seats != null ? Seat(c.At, c.Seats, brain)
                     : Near(c.At, c.Task, brain);
            // Taken means a piece exists but is not free for them; nothing found leaves taken
            // false.
            taken = live != null && !live.IsFreeFor(brain);
            return taken ? null : live;
        }

        /// A sitting piece of this household, unowned or owned by this brain, and not upstairs.
        static bool IsSeat(Spot spot, VillageBook.Household home, NpcBrain brain) =>
            spot != null && spot.household == home.Key && spot.Kind == Spot.Use.Sit && spot.posture == Spot.Posture.Sit
            && (spot.owner == null || spot.owner == brain) && Environment.Furnishing.LevelOf(spot) < 1; // a held upstairs piece is no seat for them
        static Spot Seat(Vector2 at, VillageBook.Household home, NpcBrain brain)
        {
            Spot best = null;
            float bestD2 = float.MaxValue;
            foreach (var s in Spot.All)
                if (IsSeat(s, home, brain) && s.IsFreeFor(brain))
                {
                    // The oven bench counts a quarter nearer
                    float d2 = (s.Approach - at).sqrMagnitude * (s.Called == "ovenbench" ? 0.25f : 1f);
                    if (d2 < bestD2) { bestD2 = d2; best = s; }
                }
            return best;
        }

        /// Whether the live piece is upstairs, or, with an unknown level, the chosen place says so.
        bool Upstairs(Spot live)
        {
            int level = Environment.Furnishing.LevelOf(live);
            // A negative level is unknown; only then does the place's own Upstairs flag decide.
            return level >= 1 || (level < 0 && _choice.Place != null && _choice.Place.Upstairs);
        }

        // Only a household whose door Spot actually exists in the world
        bool HouseMade()
        {
            var home = _choice?.Seats ?? _who?.Home;
            return home?.Door != null && Spot.Find(home.Door.Id) != null;
        }

        /// Nearest free piece of this task within reach, never someone else's.
        static Spot Near(Vector2 at, Spot.Task task, NpcBrain brain)
        {
            // Starting at 12.25 keeps only pieces strictly within 3.5 of the point.
            Spot best = null; float bestD2 = 12.25f; // 3.5 * 3.5
            foreach (var s in Spot.All)
            {
                if (s == null || s.task != task || (s.owner != null && s.owner != brain)) continue;
                float d2 = (s.Approach - at).sqrMagnitude;
                if (d2 < bestD2 && s.IsFreeFor(brain)) { bestD2 = d2; best = s; }
            }
            return best;
        }
    }
}
