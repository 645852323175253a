using System;
using System.Collections.Generic;
using Core;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// The relevance system's seat in a body: which tier the body is on right
    /// now, and what is switched off and handed back on every transition.
    /// <see cref="Retier"/> recomputes the tier from the nearest focus; a
    /// dormant NPC has its physics, weapons and per-frame helpers stilled,
    /// and gets them back when it rises again.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class SimLod : MonoBehaviour
    {
        /// <summary>Recompute cadence, in seconds.</summary>
        public const float Every = 0.5f;

        /// <summary>Keep-still sweep cadence, in seconds.</summary>
        public const float SteerEvery = 0.25f;

        /// <summary>
        /// Both are looked up only when the body is an NpcBrain and stay null otherwise; every
        /// stilling path checks _brain first.
        /// </summary>
        NpcBrain _brain;
        NpcSchedule _schedule;

        // What a dormant body has stopped using, and what to give back on
        // the way up. Only a component that was actually on is recorded and
        // re-enabled.
        readonly List<Behaviour> _stilled = new(4);
        /// <summary>
        /// Kinematic child bodies this component took out of simulation, so Wake turns back on only
        /// these.
        /// </summary>
        readonly List<Rigidbody2D> _gear = new(8);
        readonly List<ProceduralWeapon> _weapons = new(4);

        readonly DormantSet _dormant = new();
        /// <summary>
        /// Parts switched off by StillParts. They are kept apart from _stilled because GiveBack
        /// returns only these while the body stays Dormant.
        /// </summary>
        readonly List<Behaviour> _parts = new(16);

        public Vector2 Push { get; set; }

        public float PushUntil { get; set; }

        /// <summary>Every live <see cref="SimLod"/>, in any order.</summary>
        public static IReadOnlyList<SimLod> All => Live;

        static readonly List<SimLod> Live = new();

        /// <summary>Bodies per tier.</summary>
        public static int CountOf(SimTier tier) => Counts[(int)tier];
        /// <summary>
        /// Indexed by (int)SimTier, so every tier value must lie in 0..2. Each live body is counted
        /// under exactly one tier.
        /// </summary>
        static readonly int[] Counts = new int[3];

        /// <summary>
        /// Scratch lists shared by every instance. They are cleared right after each sweep, so they
        /// hold no references between bodies and must not be filled while another sweep is in
        /// progress.
        /// </summary>
        static readonly List<ProceduralWeapon> WeaponsFound = new(8);
        static readonly List<Rigidbody2D> GearFound = new(16);
        static readonly List<DirectionFlipper> Flippers = new();

        /// <summary>Raised on every tier change, both directions, with the
        /// previous tier.</summary>
        public static event Action<SimLod, SimTier> Changed;

        /// <summary>Which tier this body is on right now.</summary>
        public SimTier Tier { get; private set; }

        public bool Dormant => Tier == SimTier.Dormant;
        public ISimLodBody Body { get; private set; }

        /// <summary>The holds balance: while &gt; 0 a body that would be judged
        /// Dormant is kept Active.</summary>
        public int Holds { get; private set; }

        /// <summary>
        /// Statics outlive a play session when domain reload is off. Clearing them here keeps stale
        /// bodies, counts and subscribers from carrying into the next session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Live.Clear();
            Array.Clear(Counts, 0, Counts.Length);
            Changed = null;
        }

        // --- attach ---------------------------------------------------------

        /// <summary>
        /// Lazy, idempotent get-or-add.
        /// </summary>
        public static SimLod Adopt(ISimLodBody body)
        {
            // The explicit null test uses Unity's overloaded equality, so a destroyed component is
            // refused as well as a body that is not a Component.
            if (body is not Component view || view == null) return null;
            if (body.Lod != null) return body.Lod;
            var lod = view.gameObject.AddComponent<SimLod>();
            lod.Bind(body);
            return lod;
        }

        /// <summary>
        /// Unbinds with a full restore, then destroys the component.
        /// </summary>
        public static void Drop(ISimLodBody body)
        {
            // The Unity null check also catches a Lod that is already destroyed.
            var lod = body?.Lod;
            if (lod == null) return;
            // Destroy is deferred, and OnDestroy unbinds without restoring. The full restore
            // therefore happens here, and because it clears Body, the later OnDestroy call returns
            // at once.
            lod.Unbind(restore: true);
            Destroy(lod);
        }

        /// <summary>
        /// Refcounted wake-hold; a body that is not Active is lifted to Active
        /// at once.
        /// </summary>
        public void Hold()
        {
            // Holds counts up even when the body is already Active, so every Hold needs a matching
            // Release.
            Holds++;
            if (Tier != SimTier.Active) Set(SimTier.Active);
        }
        public void Release()
        {
            // Clamped at zero, and the tier is not lowered here. The next Retier decides whether
            // the body may go Dormant.
            if (Holds > 0) Holds--;
        }

        void Bind(ISimLodBody body)
        {
            Body = body;
            body.Lod = this;
            _brain = body as NpcBrain;
            Live.Add(this);
            // The body is counted under the tier it starts with, and Unbind takes it off that same
            // count.
            Counts[(int)Tier]++;
            // A body that is not an NpcBrain gets tier tracking and events only. Nothing on it is
            // stilled or restored.
            if (_brain == null) return;

            _schedule = _brain.GetComponent<NpcSchedule>();

            // The body's collision detection is switched to Discrete (and its
            // interpolation off when headless); the previous settings are
            // restored on Unbind.
            var rb = _brain.GetComponent<Rigidbody2D>();
            if (rb != null)
            {
                // The settings are captured before they are overwritten. _bodyTuned marks them as
                // valid to put back.
                _wasDetection = rb.collisionDetectionMode;
                _wasInterpolation = rb.interpolation;
                _bodyTuned = true;
                rb.collisionDetectionMode = CollisionDetectionMode2D.Discrete;
                if (Headless.Active) rb.interpolation = RigidbodyInterpolation2D.None;
            }
        }
        bool _bodyTuned;
        CollisionDetectionMode2D _wasDetection;
        RigidbodyInterpolation2D _wasInterpolation;

        /// <param name="restore">There is still a body to repair: a dormant
        /// body is woken and the rigidbody settings are put back.</param>
        void Unbind(bool restore)
        {
            // Returns early on a second unbind, as when Drop runs and OnDestroy follows.
            if (Body == null) return;
            // Wake runs before the rigidbody settings go back. Without restore, nothing that was
            // stilled is re-enabled and only the bookkeeping is undone.
            if (restore && Tier == SimTier.Dormant) Wake();
            if (restore && _bodyTuned && _brain != null)
            {
                var rb = _brain.GetComponent<Rigidbody2D>();
                if (rb != null)
                {
                    rb.collisionDetectionMode = _wasDetection;
                    rb.interpolation = _wasInterpolation;
                }
            }
            _bodyTuned = false;
            if (_brain != null) _brain.LodStilled = false;
            Counts[(int)Tier]--;
            Live.Remove(this);
            // The body's link is cleared only while it still points here, so a newer SimLod on the
            // same body stays attached.
            if (ReferenceEquals(Body.Lod, this)) Body.Lod = null;
            Body = null;
        }

        void OnDestroy() => Unbind(restore: false);

        /// <summary>
        /// Needs _brain to be set. A speed above 0.1 units/s (squared 0.01) counts as moving.
        /// </summary>
        DormantRules.Look Read()
        {
            var brain = _brain;
            var b = brain.rb;
            var incline = brain.Incline;
            return new DormantRules.Look
            {
                Quiet = IsQuietDriver(brain.Driver),
                Scripted = brain.IsScripted,
                Riding = brain.Riding != null,
                Alive = brain.IsAlive,
                Moving = b != null && b.linearVelocity.sqrMagnitude > 0.01f,
                Facing = (int)brain.DrawnDirection,
                Breathless = _stamina != null && (_stamina.Current < _stamina.Max || _stamina.Winded
                    || incline != null && incline.Labour > 0f),
                Hurt = _wounds != null && (_wounds.All.Count > 0
                    || _wounds.Bleeding > 0f || _wounds.BloodLost > 0f),
                Down = _fall != null && _fall.IsDown,
                Crawling = _crawl != null && _crawl.IsCrawling,
                Vaulting = _vault != null && _vault.Going,
                Dragging = _drag != null && _drag.Active,
                Leading = _lead != null && _lead.Active,
                Drinking = _drink != null && _drink.Active,
                Concussed = _daze != null && _daze.Level > 0f,
                Carrying = _carry != null && _carry.Active,
                Bandaging = _bandage != null && _bandage.Active,
            };
        }

        /// <summary>
        /// Moves a dormant NPC straight to its activity's place instead of walking it there.
        /// Nothing moves while the schedule is off or paused, while the NPC is scripted or on its
        /// spot, once it has arrived, or within arriveDistance.
        /// </summary>
        void KeepToSchedule()
        {
            if (_schedule == null || !_schedule.isActiveAndEnabled ||
                _schedule.IsPaused || _brain.IsScripted || _brain.OnSpot) return;
            var block = _schedule.Current;
            if (block?.activity == null || _schedule.Arrived) return;

            Vector2 goal = block.activity.PlaceFor(_schedule);
            if (_brain.Away(goal) <= _brain.arriveDistance) return;

            // Snap the goal onto the nav mesh when a point is found nearby.
            if (NavPath.TryPlaceOnMesh(goal, out var onMesh, 1.5f)) goal = onMesh;

            var b = _brain.rb;
            // The transform is set as well, keeping its z, so the body is at the goal now rather
            // than after the next physics step.
            if (b != null) { b.position = goal; b.linearVelocity = Vector2.zero; }
            var t = _brain.transform;
            t.position = new Vector3(goal.x, goal.y, t.position.z);
        }

        /// <summary>True while <paramref name="driver"/> is this component's
        /// own quiet driver.</summary>
        public static bool IsQuietDriver(ICharacterDriver driver) => driver == Quiet.Driver;

        /// <summary>
        /// A driver that drives nothing and reports every move as satisfied.
        /// </summary>
        sealed class Quiet : ICharacterDriver
        {
            /// <summary>
            /// IsQuietDriver compares by reference, so this one instance is what marks a body as
            /// quietly driven.
            /// </summary>
            public static readonly Quiet Driver = new();
            public void Drive(Character body, ref BodyIntent intent) { }
            /// <summary>
            /// Reports every move as done, so nothing waits on a body that is not really moving.
            /// </summary>
            public bool Move(Character body, float fixedDt) => true;
        }

        // --- tiers ----------------------------------------------------------

        /// <summary>
        /// Recomputes this body's tier from the nearest focus. A dormant NPC is
        /// kept to its schedule and has its parts stilled.
        /// </summary>
        public void Retier()
        {
            if (Body == null) return;
            var band = LodRules.FromEdge(Relevance.NearestFocus(transform.position), Body.LodReach);
            // Before the first placement the previous tier is passed as Dormant, so the default
            // Tier value does not steer the first decision. A hold or engagement keeps the body
            // from being judged Dormant.
            var side = Relevance.TierOf(band, _placed ? Tier : SimTier.Dormant,
                Holds > 0 || Body.LodEngaged);
            _placed = true;
            if (side != Tier) Set(side);
            // Runs on every Retier while the body is Dormant, not only on the transition into it.
            if (Tier == SimTier.Dormant && _brain != null)
            {
                KeepToSchedule();
                StillParts();
            }
        }
        bool _placed;

        void Set(SimTier next)
        {
            var prev = Tier;
            // The counts move before Still, Wake and listeners run, so all of them see totals that
            // already include this change.
            Counts[(int)prev]--;
            Counts[(int)next]++;
            Tier = next;
            // A move between two non-dormant tiers leaves the body untouched.
            if (_brain != null)
            {
                if (next == SimTier.Dormant) Still();
                else if (prev == SimTier.Dormant) Wake();
            }
            // GetInvocationList is a snapshot, so a listener that subscribes or unsubscribes
            // mid-call does not disturb this loop.
            var changed = Changed;
            if (changed == null) return;
            foreach (Action<SimLod, SimTier> listener in changed.GetInvocationList())
            {
                try { listener(this, prev); }
                // A faulting subscriber must not keep the others from hearing.
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        /// <summary>
        /// Switches off what a dormant body does not need: its driver, its
        /// physics, its weapons and its per-frame helpers.
        /// </summary>
        void Still()
        {
            // A quiet driver is installed only when the body has none. _drove lets Wake remove
            // only a driver this component put there.
            if (_brain.Driver == null) { _brain.Driver = Quiet.Driver; _drove = true; }
            // Zero velocity and sleep the root; headless, it also leaves the
            // physics step.
            var root = _brain.rb;
            if (root != null && root.simulated)
            {
                root.linearVelocity = Vector2.zero;
                root.Sleep();
                // Outside headless mode the root only sleeps and stays in the simulation.
                if (Headless.Active)
                {
                    root.simulated = false;
                    _rootOff = true;
                }
            }
            // Kinematic child bodies leave the physics step too.
            _brain.GetComponentsInChildren(false, GearFound);
            foreach (var found in GearFound)
            {
                // Only kinematic bodies are taken out. Dynamic child bodies keep simulating.
                if (found != null && found != root && found.simulated
                    && found.bodyType == RigidbodyType2D.Kinematic)
                { found.simulated = false; _gear.Add(found); }
            }
            GearFound.Clear();
            // Active weapon children stop ticking.
            _brain.GetComponentsInChildren(false, WeaponsFound);
            foreach (var found in WeaponsFound)
            {
                if (found != null && found.enabled)
                { found.enabled = false; _weapons.Add(found); }
            }
            WeaponsFound.Clear();
            Hush(_brain.Senses);
            Hush(_brain.GetComponent<BodyLanguage>());
            Hush(_brain.Footing);
            Hush(_brain.Incline);
            Hush(_brain.GetComponent<StepTicker>());
        }
        bool _drove, _rootOff;

        void Hush(Behaviour behaviour)
        {
            if (behaviour != null && behaviour.enabled)
            { behaviour.enabled = false; _stilled.Add(behaviour); }
        }

        void Wake()
        {
            _dormant.Wake();
            if (_brain != null) _brain.LodStilled = false;

            foreach (var part in _parts) if (part != null) part.enabled = true;
            _parts.Clear();
            // Cleared only if the quiet driver is still the one in place. A driver assigned since
            // then is left alone.
            if (_brain != null && _drove && _brain.Driver == Quiet.Driver)
                _brain.Driver = null;
            _drove = false;
            foreach (var behaviour in _stilled) if (behaviour != null) behaviour.enabled = true;
            _stilled.Clear();
            // _rootOff is set only while _brain exists, so the short circuit keeps a null _brain
            // from being dereferenced.
            if (_rootOff && _brain.rb != null && !_brain.rb.simulated) _brain.rb.simulated = true;
            _rootOff = false;
            // Only what this component switched off and is still part of
            // this body's tree.
            foreach (var gear in _gear)
            {
                if (gear != null && !gear.simulated && gear.bodyType == RigidbodyType2D.Kinematic
                    && gear.transform.IsChildOf(_brain.transform))
                    gear.simulated = true;
            }
            _gear.Clear();
            foreach (var weapon in _weapons)
            {
                if (weapon != null && !weapon.enabled && weapon.transform.IsChildOf(_brain.transform))
                {
                    var pickup = weapon.GetComponentInParent<WeaponPickup>();
                    // A weapon under a pickup comes back only while equipped.
                    if (pickup == null || pickup.IsEquipped) weapon.enabled = true;
                }
            }
            _weapons.Clear();
        }

        /// <summary>
        /// Checks a stilled dormant body: when it must wake, it is either
        /// roused whole or only has its parts given back.
        /// </summary>
        public void KeepStill()
        {
            // Does nothing unless the dormancy set currently holds parts stilled.
            if (_brain == null || !_dormant.Stilled) return;

            var look = Read();
            if (!_dormant.MustWake(in look))
                return;

            if (DormantRules.Whole(in look))
                Rouse();
            else
                GiveBack();
        }

        /// <summary>
        /// Hands every stilled part back to the body while it stays dormant.
        /// </summary>
        void GiveBack()
        {
            // The tier stays Dormant, so the next Retier runs StillParts again and may switch the
            // same parts off again.
            _dormant.Wake();
            _brain.LodStilled = false;
            foreach (var part in _parts) if (part != null) part.enabled = true;
            _parts.Clear();
        }

        /// <summary>
        /// Brings a dormant body back to <see cref="SimTier.Active"/>.
        /// </summary>
        public void Rouse()
        {
            // Does nothing unless the body is Dormant, and the next Retier may lower it again.
            if (Tier == SimTier.Dormant) Set(SimTier.Active);
        }

        /// <summary>
        /// Collects which parts are on, lets the dormancy set decide which of
        /// them to still, and disables those.
        /// </summary>
        void StillParts()
        {
            // Parts are looked up once per component. A part added to the body later is never
            // seen.
            if (!_found) Find();
            // A bit is set for each part that is present and enabled right now.
            uint settle = On(_stamina, DormantRules.Part.Stamina)
                | On(_wounds, DormantRules.Part.Wounds)
                | On(_fall, DormantRules.Part.FallOver)
                | On(_crawl, DormantRules.Part.Crawl)
                | On(_vault, DormantRules.Part.FenceVault)
                | On(_drag, DormantRules.Part.Dragging)
                | On(_lead, DormantRules.Part.Leading)
                | On(_drink, DormantRules.Part.Drinking)
                | On(_daze, DormantRules.Part.Concussion)
                | On(_carry, DormantRules.Part.Carrying)
                | On(_bandage, DormantRules.Part.Bandaging);
            // Flippers are not probed one by one, so their bit is offered whenever the set does
            // not already hold them.
            if ((_dormant.Parts & DormantRules.Bit(DormantRules.Part.Flippers)) == 0)
                settle |= DormantRules.Bit(DormantRules.Part.Flippers);

            var look = Read();
            var disabled = _dormant.Still(in look, settle);
            _brain.LodStilled = _dormant.Stilled;
            if (disabled == 0) return;
            if ((disabled & DormantRules.Bit(DormantRules.Part.Flippers)) != 0)
            {
                // This sweep includes inactive children, unlike the gear and weapon sweeps.
                _brain.GetComponentsInChildren(true, Flippers);
                foreach (var flipper in Flippers) HushPart(flipper);
                Flippers.Clear();
            }
            Off(disabled, DormantRules.Part.Stamina, _stamina);
            Off(disabled, DormantRules.Part.Wounds, _wounds);
            Off(disabled, DormantRules.Part.FallOver, _fall);
            Off(disabled, DormantRules.Part.Crawl, _crawl);
            Off(disabled, DormantRules.Part.FenceVault, _vault);
            Off(disabled, DormantRules.Part.Dragging, _drag);
            Off(disabled, DormantRules.Part.Leading, _lead);
            Off(disabled, DormantRules.Part.Drinking, _drink);
            Off(disabled, DormantRules.Part.Concussion, _daze);
            Off(disabled, DormantRules.Part.Carrying, _carry);
            Off(disabled, DormantRules.Part.Bandaging, _bandage);
        }

        void Find()
        {
            _found = true;
            _stamina = _brain.Stamina;
            _wounds = _brain.GetComponent<Wounds>();
            _fall = _brain.GetComponent<FallOver>();
            _crawl = _brain.GetComponent<Crawl>();
            _vault = _brain.GetComponent<FenceVault>();
            _drag = _brain.GetComponent<Dragging>();
            _lead = _brain.GetComponent<Leading>();
            _drink = _brain.GetComponent<Drinking>();
            _daze = _brain.GetComponent<Concussion>();
            _carry = _brain.GetComponent<Carrying>();
            _bandage = _brain.GetComponent<Bandaging>();
        }

        static uint On(Behaviour part, DormantRules.Part which)
            => part != null && part.enabled ? DormantRules.Bit(which) : 0u;

        void Off(uint parts, DormantRules.Part which, Behaviour part)
        {
            if ((parts & DormantRules.Bit(which)) != 0) HushPart(part);
        }

        void HushPart(Behaviour part)
        {
            // Only an enabled part is switched off and recorded, so a part cannot enter _parts
            // twice, and restoring never turns on something that was already off.
            if (part != null && part.enabled)
            {
                part.enabled = false;
                _parts.Add(part);
            }
        }
        bool _found;
        Stamina _stamina;
        Wounds _wounds;
        FallOver _fall;
        Crawl _crawl;
        FenceVault _vault;
        Dragging _drag;
        Leading _lead;
        Drinking _drink;
        Concussion _daze;
        Carrying _carry;
        Bandaging _bandage;
    }
}
