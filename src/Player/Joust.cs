using System;
using System.Collections.Generic;
using Animals;
using UnityEngine;

namespace Player
{
    /// <summary>A joust: two riders charge at each other down either side of a barrier, each looking to knock the other off his horse, over a set number of courses.</summary>
    /// <remarks>
    /// The tilt's ends are the two points "from" and "to". Distances along and across the tilt are measured on the ground, with the vertical foreshortening taken out of y.
    /// </remarks>
    public sealed class Joust : MonoBehaviour
    {
        [Tooltip("The tilt's two ends, world: the barrier the riders keep on their left.")]
        public Vector2 from, to;

        [Tooltip("How far out from the tilt each rider keeps, world units across the ground.")]
        public float lane = 0.8f;

        [Tooltip("How fast they come on, world units a second, for a horse of the usual height - a hard canter.")]
        public float pace = 7f;

        [Tooltip("How far apart along the tilt they lower their lances.")]
        public float lowerAt = 15f;

        [Tooltip("Seconds both stand ready at the ends before a course.")]
        public float wait = 2f;

        /// <summary>Planned outcomes per course for the first and second rider; a course with no entry is left to chance.</summary>
        public readonly List<(Lance.Outcome? first, Lance.Outcome? second)> plan = new List<(Lance.Outcome?, Lance.Outcome?)>();

        public event System.Action<int> Begun;
        public event System.Action<Character, Character> Won;

        /// <summary>The course being run or just finished, counted from one.</summary>
        public int Course { get; private set; }

        public bool Running { get; private set; }

        /// <summary>Who's won the tilt, null while neither has been unhorsed yet.</summary>
        public Character Winner { get; private set; }

        /// <summary>The one who's been unhorsed.</summary>
        public Character Loser { get; private set; }

        public enum Stage
        {
            Waiting,
            Charging,
            Out,
            Round,
            Ready,
            Done
        }

        readonly Runner _a = new Runner(), _b = new Runner();

        /// <summary>
        /// Anyone not in this joust reads as Done.
        /// </summary>
        public Stage StageOf(Character who) => who == _a.who ? _a.stage : who == _b.who ? _b.stage : Stage.Done;

        public void Begin(Character first, Character second, int courses)
        {
            Set(_a, first, 1);
            Set(_b, second, -1);
            // Fewer than one course is run as one.
            _courses = Mathf.Max(1, courses);
            Course = 0;
            Winner = Loser = null;
            _readyFor = 0;
            Running = true;
        }

        public void Stop() { Running = false; _a.stage = _b.stage = Stage.Done; }

        static void Set(Runner r, Character who, int way)
        {
            r.who = who;
            r.lance = who != null ? who.GetComponent<Lance>() : null;
            r.way = way;
            r.stage = Stage.Ready;
            r.since = 0;
            r.round.Clear();
            who?.TakeScriptControl();
        }

        int _courses;
        float _readyFor;

        // World positions to ground positions with the vertical foreshortening taken out, and back
        static Vector2 Flat(Vector2 world) => new Vector2(world.x, world.y / 0.4f);
        /// <summary>
        /// A ground y of 5 shows as a world y of 2.
        /// </summary>
        static Vector2 World(Vector2 flat) => new Vector2(flat.x, flat.y * 0.4f);

        /// <summary>
        /// If from and to are the same point, this is the zero vector and every lane point falls on
        /// from.
        /// </summary>
        Vector2 Axis => (Flat(to) - Flat(from)).normalized;

        /// <summary>How far along the tilt a spot is, from its "from" end.</summary>
        float Along(Vector2 world) => Vector2.Dot(Flat(world) - Flat(from), Axis);

        /// <summary>A spot at a distance along the tilt and a side of it, measured the way the rider runs (way's plus or minus 1: one way's left, the other's right).</summary>
        Vector2 LanePoint(float along, int way)
        {
            var axis = Axis;
            // way flips the offset's side. With axis (1, 0), way 1 offsets by (0, -lane) on the
            // ground and way -1 by (0, lane).
            var left = new Vector2(axis.y, -axis.x) * way;
            return World(Flat(from) + axis * along + left * lane);
        }

        float Length => (Flat(to) - Flat(from)).magnitude;

        /// <summary>The direction along the tilt for a rider on a way, as a world vector.</summary>
        Vector2 WayOf(int way) => World(Axis * way);

        void Update()
        {
            if (!Running)
            {
                return;
            }
            var dt = Time.deltaTime;
            // Both losses are checked before either rider moves. If both fall in the same frame,
            // _a is checked first, so _b wins.
            Lost(_a, _b);
            Lost(_b, _a);
            Step(_a, _b, dt);
            Step(_b, _a, dt);

            // The next course: both ready at their stations for a little while
            if (Winner != null || _a.stage != Stage.Ready || _b.stage != Stage.Ready)
            {
                _readyFor = 0;
                return;
            }
            _readyFor += dt;
            if (_readyFor < wait)
            {
                return;
            }
            // Checked only after the wait, so riders from the last course get back to Ready before
            // the joust stops.
            if (Course >= _courses)
            {
                Stop();
                return;
            }
            Course++;
            _readyFor = 0;
            foreach (var r in new[] { _a, _b })
            {
                r.stage = Stage.Charging;
                r.since = 0;
                r.lance?.Mend();
            }
            Begun?.Invoke(Course);
        }

        /// <summary>If r is no longer horsed, the joust is over and the other one has won it.</summary>
        void Lost(Runner r, Runner other)
        {
            // Winner is set only once, so a later fall changes nothing.
            if (Winner != null || r.who == null || r.stage == Stage.Done || Up(r))
            {
                return;
            }
            Winner = other.who;
            Loser = r.who;
            r.stage = Stage.Done;
            Won?.Invoke(Winner, Loser);
        }

        static bool Up(Runner r) => r.who != null && r.who.Riding != null && r.who.Riding.OwnsRoot && r.who.Riding.Now != Riding.Phase.Airborne;

        void Step(Runner r, Runner other, float dt)
        {
            if (r.stage == Stage.Done || !Up(r))
            {
                return;
            }
            var horse = r.who.Riding.Horse;
            if (horse == null)
            {
                return;
            }
            r.since += dt;
            var at = (Vector2)horse.transform.position;
            var along = Along(at);
            var length = Length;

            // How far out along the tilt they are measured the way this one runs it, so "past the end" is the same test at either end of it
            var gone = r.way > 0 ? along : length - along;
            switch (r.stage)
            {
                case Stage.Waiting:
                case Stage.Ready:
                    Face(horse, WayOf(r.way));
                    return;
                case Stage.Charging:
                {
                    // Aims at least 6 units ahead, or 0.8 seconds at the current speed, so the
                    // horse is steered back into its lane. At speed 10 that is 8 units.
                    var target = LanePoint(along + r.way * Mathf.Max(6f, horse.Speed * 0.8f), r.way);
                    horse.Drive(target - at, horse.Paced(pace));
                    if (r.lance != null && other.who != null)
                    {
                        var opponent = other.who.Riding != null ? other.who.Riding.Horse : null;
                        // Opponent's distance ahead along this rider's way. Positive means still
                        // to come. With no opponent horse it is -1, which neither lowers nor
                        // raises the lance.
                        var ahead = opponent != null ? (Along(opponent.transform.position) - along) * r.way : -1f;
                        // Lowers once per pass, only at a horsed opponent, and only with a whole
                        // lance not already aimed.
                        if (ahead > 0 && ahead < lowerAt && Up(other) && r.lance.Aimed == null && r.lance.Whole)
                        {
                            // Course counts from one and plan from zero. A course past the end of
                            // plan gets null, left to chance.
                            var i = Course - 1;
                            r.lance.planned = i < plan.Count ? (r == _a ? plan[i].first : plan[i].second) : null;
                            r.lance.Lower(other.who);
                        }
                        else if (ahead < -1.5f && r.lance.Aimed != null)
                        {
                            r.lance.Raise();
                        }
                    }
                    if (gone > length + 1.0f)
                    {
                        r.stage = Stage.Out;
                        r.since = 0;
                        r.lance?.Raise();
                    }
                    return;
                }
                case Stage.Out:
                {
                    // Ride on past the end, easing back, before wheeling round
                    var cantering = Mathf.Lerp(horse.Paced(pace), horse.Paced(1.5f), Mathf.Clamp01(r.since / 2.5f));
                    horse.Drive(WayOf(r.way), cantering);
                    // The 4-second, slow-horse test ends Out even if the horse never gets 7 units
                    // past the end.
                    if (gone > length + 7f || (r.since > 4f && horse.Speed < horse.Paced(2f)))
                    {
                        r.stage = Stage.Round;
                        r.since = 0;
                        Round(r);
                    }
                    return;
                }
                case Stage.Round:
                {
                    // Drops spots already within 1.2 but always keeps the last, which is ridden to
                    // exactly.
                    while (r.round.Count > 1 && (Flat(r.round[0]) - Flat(at)).magnitude < 1.2f)
                    {
                        r.round.RemoveAt(0);
                    }
                    var aim = r.round.Count > 0 ? r.round[0] : at;
                    var left = (Flat(aim) - Flat(at)).magnitude;
                    // && binds tighter than ||, so this reads (one spot left and within 0.4) or
                    // more than 20 seconds spent wheeling. An empty list aims at the horse itself,
                    // so it turns ready at once.
                    if (r.round.Count <= 1 && left < 0.4f || r.since > 20f)
                    {
                        // Flipping way puts the rider on the lane that Round laid out as "side",
                        // now facing back down the tilt for the next course.
                        r.way = -r.way;
                        r.stage = Stage.Ready;
                        r.since = 0;
                        r.lance?.Mend();
                        return;
                    }
                    // Between spots it keeps 2.2. On the last spot it slows from 1.5 toward 0.6
                    // inside 2 units, so 1 unit off gives 1.05.
                    horse.Drive(aim - at, horse.Paced(r.round.Count > 1 ? 2.2f : Mathf.Lerp(0.6f, 1.5f, Mathf.Clamp01(left / 2f))));
                    return;
                }
            }
        }

        /// <summary>Three spots for a rider who's got past the end of the tilt on their side of it: on past it, over to the other side, and a little way back in toward the end.</summary>
        void Round(Runner r)
        {
            var side = -r.way;
            // The end this rider has just ridden past.
            var end = r.way > 0 ? Length : 0f;
            r.round.Clear();
            r.round.Add(LanePoint(end + r.way * 4.5f, r.way));
            r.round.Add(LanePoint(end + r.way * 4.5f, side));
            r.round.Add(LanePoint(end + r.way * 1.2f, side));
        }

        /// <summary>Turn slowly round to the way without moving off, and hold once within six degrees of it.</summary>
        static void Face(Horse horse, Vector2 way)
        {
            var toWay = Flat(way);
            var wanted = Mathf.Atan2(toWay.y, toWay.x);
            // Heading is taken as radians. Driving at 0.05 turns the horse almost on the spot.
            if (Mathf.Abs(Mathf.DeltaAngle(horse.Heading * Mathf.Rad2Deg, wanted * Mathf.Rad2Deg)) > 6f)
            {
                horse.Drive(way, 0.05f);
            }
            else
            {
                horse.Hold();
            }
        }

        void OnDrawGizmos()
        {
            Gizmos.color = new Color(0.9f, 0.6f, 0.2f);
            Gizmos.DrawLine(from, to);
            Gizmos.color = new Color(0.4f, 0.8f, 1f, 0.6f);
            Gizmos.DrawLine(LanePoint(0, 1), LanePoint(Length, 1));
            Gizmos.DrawLine(LanePoint(0, -1), LanePoint(Length, -1));
        }

        sealed class Runner
        {
            public Character who;
            public Lance lance;
            public int way;
            public Stage stage;
            public float since;
            public readonly List<Vector2> round = new List<Vector2>();
        }
    }
}
