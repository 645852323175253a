/*
 * Drives one peddler body from his timetable, acting at most once every 1.2 seconds on where the
 * plan says he should be at the current minute. On the road he follows the leg's route point by
 * point. At a stop he walks there and then idles near it. At night he walks to his lodging door
 * and hands over to an InsideActivity. _was keeps the last state, for Describe and for news on
 * arrival.
 */
using System.Collections.Generic;
using Core;
using Player;
using UnityEngine;

namespace Life
{
    /// <summary>One peddler's timetable, followed step by step: to where this step says, and from it, also by road.</summary>
    [System.Serializable]
    public sealed class PeddlerActivity : ScheduleActivity
    {
        /// <summary>
        /// Null after the parameterless constructor; PlaceFor then falls back to the body's
        /// position, Describe says peddling and Tick returns at once.
        /// </summary>
        [System.NonSerialized] private readonly Lives.Peddler _who;
        [System.NonSerialized] private InsideActivity _inside;
        [System.NonSerialized] private bool _in;
        [System.NonSerialized] private float _nextLook;
        [System.NonSerialized] private float _nextCry;
        [System.NonSerialized] private PeddlerPlan.Doing _was;
        [System.NonSerialized] private List<Vector2> _way;
        [System.NonSerialized] private int _next;
        [System.NonSerialized] private Vector2 _sentTo;
        [System.NonSerialized] private bool _sent;
        /// <summary>
        /// NaN compares unequal to every Since, so the first Walk after construction or Begin
        /// always fetches a new route.
        /// </summary>
        [System.NonSerialized] private double _legSince = double.NaN;

        public PeddlerActivity(Lives.Peddler who) => _who = who;
        private PeddlerActivity() { }

        public override Vector2 PlaceFor(NpcSchedule schedule)
            => _who != null ? _who.WhereNow(out _) : (Vector2)schedule.transform.position;

        public override string Describe() => _who == null ? "peddling" : _was switch
        {
            PeddlerPlan.Doing.Walking => "on the road",
            PeddlerPlan.Doing.Lodging => "lodging",
            PeddlerPlan.Doing.Resting => "resting (Sunday)",
            _ => "selling",
        };

        public override void Begin(NpcSchedule schedule)
        {
            var brain = schedule.Brain;
            brain.SetPatrol((Transform[])null);
            brain.wanderRadius = 0f;
            brain.SetHome(PlaceFor(schedule));
            // Zero lets the first Tick act at once rather than wait out the throttle.
            _nextLook = 0f;
            _legSince = double.NaN;
        }

        public override void Tick(NpcSchedule schedule, float dt)
        {
            if (_who == null || Time.time < _nextLook) return;
            _nextLook = Time.time + 1.2f;

            var brain = schedule.Brain;
            var w = _who.Plan.At(Acquaintance.Now);

            switch (w.Doing)
            {
                case PeddlerPlan.Doing.Walking:
                    Out(schedule);
                    Walk(brain, w, schedule.travelSpeed);
                    Cry(brain, "peddler_road", 4f, 120f, 200f);
                    break;
                case PeddlerPlan.Doing.Lodging:
                    Lodge(schedule, _who.LodgingOf(w.From));
                    break;
                default:
                    Out(schedule);
                    var stood = _who.StopAt(w.From);
                    // Farther than 4 from the stop he is sent there; within it he stands and
                    // wanders up to 2.5 around it.
                    if (brain.Away(stood) > 4f) Go(brain, stood, schedule.travelSpeed);
                    else
                    {
                        if (brain.OnErrand) brain.CancelTravel();
                        _sent = false;
                        brain.SetHome(stood);
                        brain.wanderRadius = 2.5f;
                        // News fires only on the first tick after the plan stops walking, and only
                        // if he is already within 4 of the stop by then; once 2880 minutes have
                        // passed since the last robbery, the plain news is used.
                        if (_was == PeddlerPlan.Doing.Walking) Cry(brain, Acquaintance.Now - Lives.RobbedAt < 2880 ? "peddler_news_robbers" : "peddler_news", 8f, 0f, 0f);
                        else if (w.Doing == PeddlerPlan.Doing.Selling) Cry(brain, "peddler_cry", 7f, 50f, 100f);
                    }
                    break;
            }
            _was = w.Doing;
        }

        public override void End(NpcSchedule schedule) => Out(schedule);

        /// <summary>Go to the doorstep, then step indoors.</summary>
        private void Lodge(NpcSchedule schedule, Vector2 door)
        {
            if (_in) return;
            var brain = schedule.Brain;
            if (brain.Away(door) > 1.5f) { Go(brain, door, schedule.travelSpeed); return; }
            brain.CancelTravel();
            // Made once and reused every night; Out ends it when the plan turns to walking or a
            // stop.
            _inside ??= new InsideActivity();
            _inside.door = door;
            _inside.Begin(schedule);
            _in = true;
        }

        private void Out(NpcSchedule schedule)
        {
            if (!_in) return;
            _in = false;
            _inside?.End(schedule);
        }

        /// <summary>How close a point of the road must be before the next one is aimed at.</summary>
        private const float AtTheStop = 3f;

        private void Walk(NpcBrain brain, PeddlerPlan.Where w, float speed)
        {
            if (_way == null || w.Since != _legSince)
            {
                // a new leg: take its road and start from where along it the timetable puts him
                _way = _who.Route(w.From, w.To);
                _legSince = w.Since;
                // Along gives the leg that the timetable's fraction falls in, so a peddler
                // starting mid-leg aims at the next point ahead rather than the road's start; the
                // clamp keeps the index inside the list.
                RoadGraph.Along(_way, w.Along, out _next);
                _next = Mathf.Clamp(_next, 0, _way.Count - 1);
            }

            var stop = _who.StopAt(w.To);
            while (_next < _way.Count - 1 && brain.Away(_way[_next]) < AtTheStop) _next++;
            var aim = _way.Count > 0 ? _way[_next] : stop;

            Go(brain, aim, speed);
        }

        /// <summary>Set off for this point unless already heading to it; a new point is a new road, and the floor around it is asked for.</summary>
        private void Go(NpcBrain brain, Vector2 to, float speed)
        {
            // resending each tick re-paths from wherever the walker happens to be
            if (_sent && brain.OnErrand && (to - _sentTo).sqrMagnitude < 1f) return;
            // The rectangle's corner is 14 below the target on each axis, so the requested area is
            // a 28 by 28 square centred on it.
            NavGrid.Want(new Rect(to - Vector2.one * 14f, Vector2.one * 28f));
            brain.SetHome(to);
            brain.Travel(to, speed);
            _sentTo = to;
            _sent = true;
        }

        private void Cry(NpcBrain brain, string situation, float within, float least, float most)
        {
            if (Time.time < _nextCry) return;
            if (PlayerBodies.Nearest(brain.transform.position, out float dist) == null || dist > within) return;
            // A failed remark sets no cooldown, so it is tried again next tick. Otherwise the wait
            // runs from the larger of least and 20 to the larger of most and 30 seconds: news with
            // 0 and 0 waits 20 to 30, the road cry 120 to 200.
            if (BarkCaller.Remark(brain, situation)) _nextCry = Time.time + Random.Range(Mathf.Max(least, 20f), Mathf.Max(most, 30f));
        }
    }
}
