/*
 * Base for world objects that offer a menu of chores through the interaction system. While the
 * object is targeted, Update refreshes the cached link every half second of unscaled time and
 * redeals its offers into the ExtraInteractions option list. Choosing an option only records its
 * index. OnInteracted then passes that index to Interact, which maps it back to an offer and
 * either speaks a message or starts the work. Begin wraps the offer in a WorkOrder built from the
 * subclass's overridable point, height, approach and frame checks, and tells the worker how the
 * job ended. One link is cached per worker and remade when the worker changes.
 */
using Interaction;
using RP.Husbandry;
using RP.Husbandry.Glue;
using UI.Pixel;
using UnityEngine;
namespace Work.Glue
{
    public abstract class ChoreTarget : MonoBehaviour, IInteractable
    {
        public const string LookWord = "Look";

        ExtraInteractions _fan;
        IChoreLink _link;
        Player.Character _linkFor;
        float _refreshIn;
        bool _targeted;
        readonly ChoreFan _dealt = new ChoreFan();
        /// <summary>
        /// -1 means nothing is picked. OnInteracted resets it after each use so an old choice is
        /// never replayed.
        /// </summary>
        int _picked = -1;
        static readonly System.Func<ChoreOffer, string> Naming = NameOf;

        protected abstract IChoreLink MakeLink(Player.Character worker);

        protected virtual void Awake()
        {
            if (!TryGetComponent(out _fan)) _fan = gameObject.AddComponent<ExtraInteractions>();
            _fan.DirectWhenOne = true;
        }

        protected virtual bool Usable => true;
        public virtual string InteractionText => null;

        protected virtual bool OffersLook => true;

        /// <summary>Where it is done from.</summary>
        public virtual Vector2 WorkPoint => transform.position;

        /// <summary>How high the work goes.</summary>
        protected virtual float WorkHeight(ChoreOffer offer) => 0.08f;

        /// <summary>Somewhere the work is actually in reach from, measured the way the target measures reach.</summary>
        public virtual Vector2 ApproachFor(Vector2 from, ChoreOffer offer, bool atFrame)
        {
            Vector2 p = WorkPoint;
            Vector2 dir = from - p;
            // A worker standing on the work point gives no usable direction, so the approach falls
            // back to straight below the point.
            if (dir.sqrMagnitude < 0.0001f) dir = Vector2.down;
            return p + dir.normalized * ChoreLook.For(offer.Kind, atFrame).StandOff;
        }

        protected virtual bool AtFrame(Player.Character worker) => false;

        protected virtual void Granted(ChoreOffer offer, Player.Character worker) { }
        protected virtual void Ended(WorkJob job, Player.Character worker) { }

        protected IChoreLink LinkOf(Player.Character worker)
        {
            if (worker == null) return null;
            // Only one link is cached, so alternating between workers rebuilds it on every switch.
            if (_link == null || _linkFor != worker) { _link = MakeLink(worker); _linkFor = worker; }
            return _link;
        }

        /// <summary>Redeal the offers.</summary>
        protected void Rebuild()
        {
            // Leaves the options alone while the player is choosing, so indices do not shift under
            // the open menu.
            if (InteractionManager.PickingOption) return;
            IChoreLink link = LinkOf(WorkRunner.Here(transform.position));
            if (link == null) return;
            // When Deal returns false, the existing options are kept as they are.
            if (!_dealt.Deal(link.Offers, OffersLook, Naming)) return;

            _fan.Options.Clear();
            for (int i = 0; i < _dealt.Count; i++)
            {
                // Copies i because a for-loop variable is shared by every closure, and each
                // listener would otherwise record the final count.
                int index = i;
                var option = new InteractionOption { Name = _dealt.Names[i] };
                option.OnInteract.AddListener(() => _picked = index);
                _fan.Options.Add(option);
            }
        }

        /// <summary>
        /// A null offer stands for the Look entry. Any other offer uses its own label, or its
        /// localized kind name when the label is null.
        /// </summary>
        static string NameOf(ChoreOffer o) => o == null ? Core.Loc.T(LookWord) : o.Label ?? Core.Loc.T(o.Kind.ToString());

        protected virtual void Update()
        {
            if (!_targeted) return;
            // Counts down in unscaled time so refreshing continues when the time scale is zero.
            // After 0.5 s targeted, the link refreshes and the timer resets to 0.5.
            if ((_refreshIn -= Time.unscaledDeltaTime) <= 0f)
            {
                _refreshIn = 0.5f;
                _link?.Refresh();
            }
            // Rebuild still runs every targeted frame; only the link refresh is throttled.
            Rebuild();
        }

        /// <summary>
        /// The setter ignores assignments, because availability is derived on each read.
        /// </summary>
        public bool Interactable { get => isActiveAndEnabled && Usable && !WorkRunner.LocalBusy; set { } }

        public void OnInteractionBegin()
        {
            _targeted = true;
            _refreshIn = 0.5f;
            LinkOf(WorkRunner.Here(transform.position))?.Refresh();
            Rebuild();
        }

        public void OnInteractionEnd() => _targeted = false;

        public void OnInteracted()
        {
            // Clears the pick before acting, so a later interaction without a new choice passes
            // -1.
            int pick = _picked; _picked = -1;
            Interact(WorkRunner.Here(transform.position), pick);
        }

        public bool CanInteract(Player.Character actor) => Interactable && actor != null;

        public void Interact(Player.Character actor, int option)
        {
            if (actor == null) return;
            // Redeals first so the option index matches the current offers before Pick resolves
            // it.
            Rebuild();
            IChoreLink link = LinkOf(actor);
            if (link == null) return;
            switch (_dealt.Pick(option, link.Offers, out ChoreOffer offer))
            {
                case ChorePick.Look: Say(actor, link.Looked); return;
                case ChorePick.Lacks: Say(actor, offer.Label); return;
                case ChorePick.Gone: Say(actor, Core.Loc.T("That cannot be done now.")); return;
                case ChorePick.Start: Begin(actor, offer); return;
                default: return;
            }
        }

        /// <summary>Start the work and say, in words, how it ended.</summary>
        public bool Begin(Player.Character worker, ChoreOffer offer, ulong actorId = 0)
        {
            IChoreLink link = LinkOf(worker);
            if (link == null || offer == null) return false;
            WorkOrder order = OrderFor(worker, link, offer);
            // When the job ends, it reports the outcome to the worker and refreshes whichever link
            // is cached at that time.
            order.Ended += job =>
            {
                Tell(worker, job);
                _link?.Refresh();
            };
            return WorkRunner.For(worker).Begin(order, actorId);
        }

        public WorkOrder OrderFor(Player.Character worker, IChoreLink link, ChoreOffer offer)
        {
            bool atFrame = AtFrame(worker);
            return new WorkOrder
            {
                Link = link, Offer = offer,
                Target = transform,
                Point = WorkPoint,
                AtFrame = atFrame,
                WorkHeight = WorkHeight(offer),
                Approach = ApproachFor(worker.transform.position, offer, atFrame),
                Granted = () => Granted(offer, worker),
                Ended = job => Ended(job, worker),
            };
        }

        static void Tell(Player.Character worker, WorkJob job)
        {
            // A finished job speaks its own text. "let_go" is spoken only if the job was never
            // held, and "broken" or a null reason stays silent.
            if (job.State == WorkState.Done) Say(worker, job.Said);
            else if (job.Why == "let_go" && !job.EverHeld) Say(worker, Core.Loc.T(WorkRunner.Words.Invoke(job.Why)));
            else if (job.Why != null && job.Why != "let_go" && job.Why != "broken") Say(worker, Core.Loc.T(WorkRunner.Words.Invoke(job.Why)));
        }

        public static void Say(Player.Character worker, string text)
        {
            if (string.IsNullOrEmpty(text) || Core.Headless.Active) return;
            // Only the local player's own character gets the popup.
            if (!(worker is Player.PlayerMovement me) || !Player.PlayerMovement.Mine(me)) return;
            Popups.Passing(text, null);
        }
    }
}
