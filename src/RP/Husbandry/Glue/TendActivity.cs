using System;
using System.Collections.Generic;
using Net.Crafting;
using Player;
using Story;
using Work;
using Work.Glue;
using UnityEngine;
using W = World.WorldClock;

namespace RP.Husbandry.Glue
{
    /// <summary>A schedule step for an NPC who tends the herd: one chore at a time, walking
    /// up to it and working it, then looking again (HerdChores).</summary>
    [Serializable, StoryMenu("NPC/Tend Animals")]
    public class TendActivity : ScheduleActivity
    {
        [Tooltip("His name as a keeper in the herd book (the pens list him by it). Empty: the NPC's own name.")]
        public string keeper = "";
        [Tooltip("The pens he tends, by key (pen:...). Empty: every pen that has him as a keeper.")]
        public List<string> pens = new List<string>();
        [Tooltip("Seconds he stands between one chore and the next, from and to.")]
        public Vector2 rest = new Vector2(2, 5);
        [Tooltip("Seconds he looks again for something to do when nothing needed doing.")]
        [UnityEngine.MinAttribute(1f)] public float lookEvery = 6;
        [Tooltip("Where he waits about when nothing needs doing.")]
        [WorldPoint] public Vector2 yard;

        enum Phase { Idle, Walking, Working }

        /// <summary>
        /// Run state is not serialized and starts over in Begin.
        /// </summary>
        [NonSerialized] Phase _phase;
        [NonSerialized] float _nextAt;
        [NonSerialized] float _walkUntil;
        // When he next aims again at a beast that may have moved.
        [NonSerialized] float _aimAt;
        [NonSerialized] const float ReAim = 0.25f;
        [NonSerialized] const float Moved = 0.4f;
        [NonSerialized] const float WaitsWithin = 3f;
        // Arrival: within Arrived of the approach point, or within Near once no errand walks him.
        [NonSerialized] const float Arrived = 0.45f;
        [NonSerialized] const float Near = 0.6f;
        [NonSerialized] NpcBrain _hired;
        [NonSerialized] WorkOrder _order;
        [NonSerialized] ChoreTarget _target;
        [NonSerialized] ulong _actor;
        [NonSerialized] List<uint> _ids;

        /// <summary>
        /// Created on first use, since a non-serialized field comes back null after
        /// deserialization.
        /// </summary>
        List<uint> PenIds => _ids ?? (_ids = new List<uint>());

        /// <summary>The keeper's account id in the husbandry server's roster: "npc:" and his name,
        /// trimmed and in lower case.</summary>
        public static ulong KeeperId(string keeper)
            => Net.Crafting.HusbandryServer.AccountId("npc:" + (keeper ?? "").Trim().ToLowerInvariant());

        public override Vector2 PlaceFor(NpcSchedule schedule) => yard;

        /// <summary>The chore in hand, for the schedule browser: what is being done right now, or null.</summary>
        public string Doing => _order?.Offer == null ? null : _order.Offer.Kind + " " + _order.Offer.Item;

        /// <summary>
        /// The keeper id must be set before hiring, because Hands and the pens' keeper lists both
        /// key on it.
        /// </summary>
        public override void Begin(NpcSchedule schedule)
        {
            var brain = schedule.Brain;
            brain.SetHome(yard);
            brain.wanderRadius = 1.5f;
            brain.SetPatrol((Transform[])null);
            // With no keeper name, the brain object's name is used and goes through the same trim
            // and lower-casing.
            _actor = KeeperId(string.IsNullOrEmpty(keeper) ? ((UnityEngine.Object)brain).name : keeper);
            _phase = Phase.Idle;
            // The first look comes one second after the step begins.
            _nextAt = Time.time + 1f; // first look soon
            Husbandry.Hands.Hire(_actor, brain);
            _hired = brain;
            Hire();
        }

        void Hire()
        {
            // Rebuilt from scratch each time; keys that do not resolve are skipped and retried
            // from Tick.
            PenIds.Clear();
            var sim = Husbandry.Sim;
            if (sim == null) return;
            foreach (var k in pens)
            {
                var p = sim.PenByKey(k);
                if (p == null) continue;
                // The keeper is added to each listed pen once, never twice.
                if (!p.Keepers.Contains(_actor)) p.Keepers.Add(_actor);
                PenIds.Add(p.Id);
            }
        }

        public override void Tick(NpcSchedule schedule, float dt)
        {
            var sim = Husbandry.Sim;
            var brain = schedule.Brain;
            // Without a sim or while husbandry is inactive the phase is frozen, not dropped.
            if (sim == null || !Husbandry.Active) return;
            var runner = WorkRunner.For(brain);
            // While he is engaged elsewhere, drop what he holds and pick again later.
            if (brain.Engaged) { Drop(runner, brain); return; }
            // Pens not found when he was hired are looked up again.
            if (pens.Count > 0 && PenIds.Count < pens.Count) Hire();

            switch (_phase)
            {
                case Phase.Idle:
                    if (Time.time >= _nextAt) Pick(sim, brain, runner, schedule.travelSpeed);
                    break;

                // Walk up to the chore; re-issue the travel until he stands at it.
                case Phase.Walking:
                    // The walk is abandoned when the target is gone or after the 30 s set in Pick.
                    if (_target == null || Time.time > _walkUntil) { Drop(runner, brain); break; }
                    // A beast may move: aim again now and then, and hold it still while he is close.
                    if (_target is AnimalTag tag && Time.time >= _aimAt)
                    {
                        // Re-aiming happens at most every 0.25 s.
                        _aimAt = Time.time + ReAim;
                        var now = _target.ApproachFor(brain.transform.position, _order.Offer, _order.AtFrame);
                        // Travel is only re-issued when the approach point shifted more than 0.4
                        // (0.16 squared).
                        if ((now - _order.Approach).sqrMagnitude > Moved * Moved)
                        { _order.Approach = now; brain.Travel(now, schedule.travelSpeed); }
                        // For chore kinds that need the beast held, it is held for 1 s, renewed at
                        // each re-aim once he is within 3 of the work point.
                        if ((HusbandryWorld.Holds(_order.Offer.Kind)) && brain.Away(_target.WorkPoint) <= WaitsWithin)
                            HusbandryWorld.HoldStill(tag.Animal, 1f);
                    }
                    float away = brain.Away(_order.Approach);
                    if (away <= Arrived || (!brain.OnErrand && away <= Near))
                    {
                        brain.CancelTravel();
                        // Aim again from where he stands, at the spot's point as it is now.
                        _order.Approach = _target.ApproachFor(brain.transform.position, _order.Offer, _order.AtFrame);
                        _order.Point = _target.WorkPoint;
                        // If the runner refuses the order, he drops it and goes back to idle.
                        if (runner.Begin(_order, _actor)) _phase = Phase.Working; else Drop(runner, brain);
                    }
                    else if (!brain.OnErrand)
                    {
                        // Not on an errand: walk on to the approach point.
                        brain.Travel(_order.Approach, schedule.travelSpeed);
                    }
                    break;

                // Tending: until the runner is done, then rest and look again.
                case Phase.Working:
                    if (!runner.Busy)
                    {
                        _phase = Phase.Idle;
                        _order = null;
                        _target = null;
                        // The rest is drawn between rest.x and the larger of rest.x and rest.y, so
                        // a reversed range rests exactly rest.x.
                        _nextAt = Time.time + UnityEngine.Random.Range(rest.x, Mathf.Max(rest.x, rest.y));
                    }
                    break;
            }
        }

        /// <summary>Look through the pens and start walking to the first thing that needs doing.</summary>
        void Pick(HusbandrySim sim, NpcBrain brain, WorkRunner runner, float speed)
        {
            // The next look is set first, so every early return below waits a full lookEvery.
            _nextAt = Time.time + lookEvery;
            // Without a world clock the hour counts as noon.
            float now = W.Instance != null ? W.Instance.Hours : 12;
            var pick = HerdChores.Pick(sim, _actor, PenIds, id => PenStore.Farmhand(sim, id), now);
            if (pick == null) return;
            // A pen chore targets its work spot; an animal chore targets the AnimalTag on the
            // beast's body, or nothing.
            ChoreTarget target = pick.Target.IsPen
                ? HusbandryWorld.PlaceOf(pick.Pen, pick.Spot, null)
                : HusbandryWorld.BodyOf(pick.Target.Id) is Component c && c.TryGetComponent(out AnimalTag tag) ? (ChoreTarget)tag : null;
            if (target == null) return;
            var link = Husbandry.KeeperLink(_actor, pick.Target, pick.Pen);
            if (link == null) return;
            var chores = new HerdChoreLink(link, pick.Spot, sim.Config, Husbandry.ItemName);
            var offer = HerdChores.OfferFor(pick, chores.Offers);
            if (offer == null) return; // no offer fits the pick
            var kind = offer.Kind;
            _target = target;
            _order = target.OrderFor(brain, chores, offer);
            _phase = Phase.Walking;
            _walkUntil = Time.time + 30f;
            // Zero makes the first walking tick re-aim at once.
            _aimAt = 0;
            brain.Travel(_order.Approach, speed);
            // Chores that need a tool in hand show it while he walks.
            if (kind == ChoreKind.Milk || kind == ChoreKind.Butcher || kind == ChoreKind.BreedSow) runner.Carry(runner.Shown(offer));
        }

        /// <summary>Abort: back to idle, looking again after a while.</summary>
        void Drop(WorkRunner runner, NpcBrain brain)
        {
            // A null runner is allowed; only travel and phase are then reset.
            if (runner != null) { runner.Stop(true); runner.Uncarry(); }
            // Travel is only cancelled while walking; while working, stopping the runner ends the
            // chore.
            if (_phase == Phase.Walking) brain.CancelTravel();
            _phase = Phase.Idle;
            _order = null;
            _target = null;
            _nextAt = Time.time + lookEvery;
        }

        public override void End(NpcSchedule schedule)
        {
            Drop(WorkRunner.For(schedule.Brain), schedule.Brain);
            // He leaves Hands under the same id he was hired with, after his chore has been
            // dropped.
            if (_hired != null) Husbandry.Hands.Leave(_actor, _hired);
            _hired = null;
        }

        public override string Describe()
            => pens.Count > 0 ? $"Tend animals ({pens.Count} pens)" : "Tend animals (his pens)";

        public override void DrawGizmos(Vector3 owner)
        {
            Gizmos.color = new Color(0.55f, 0.8f, 0.35f, 0.6f);
            Gizmos.DrawWireSphere(yard, 1.5f);
        }
    }
}
