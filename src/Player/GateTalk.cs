using System.Collections.Generic;
using Core;
using Interaction;
using Modes.Rp;
using Net;
using UI.Pixel;
using UnityEngine;

namespace Player
{
    /// <summary>Steps up to the gate warden. Walk up and the options fan off it; E on one puts the ask.
    ///
    /// A guard's options are rebuilt every frame while he is the one you're targeting, otherwise at most twice a second, and they are only dealt again when the list he can offer has changed.</summary>
    [DisallowMultipleComponent]
    public sealed class GateTalk : MonoBehaviour, IInteractable, IRequestsItself
    {
        /// <summary>
        /// The options' indexes point into this list, so it changes only together with
        /// _fan.Options.
        /// </summary>
        private readonly List<GateWarden.Ask> _dealt = new List<GateWarden.Ask>();
        /// <summary>
        /// Scratch list, refilled on each deal and compared against _dealt.
        /// </summary>
        private readonly List<GateWarden.Ask> _now = new List<GateWarden.Ask>();
        /// <summary>
        /// -1 means nothing picked; it is reset after every read so one pick is never reused.
        /// </summary>
        private int _picked = -1;

        private NpcBrain _warden;
        private ExtraInteractions _fan;
        private bool _targeted;
        private float _nextDeal;

        private bool _enabled = true;

        private void Awake()
        {
            _warden = GetComponentInParent<NpcBrain>();
            var c = gameObject.AddComponent<CircleCollider2D>();
            c.isTrigger = true;
            // The trigger is added at runtime, so its radius is set here and not in the prefab.
            c.radius = 0.55f;
            _fan = gameObject.AddComponent<ExtraInteractions>();
        }

        /// <summary>Whose man you are: the local roster entry's body, else the player found in the scene.</summary>
        private static Character Me()
        {
            Character body = Roster.Local != null ? Roster.Local.Body : null;
            return body != null ? body : PlayerMovement.Find();
        }

        /// <summary>What the actor may ask of this warden, in option order. While the gate stands: open, and the safe-conduct when he isn't a friend. With captaincy: keep-open, bar and the usual hours, leaving out the order already given. An empty list makes Interactable false.</summary>
        private void Offers(Character me, List<GateWarden.Ask> into)
        {
            into.Clear();
            // If the warden's state can't be read, the list stays empty and the guard can't be
            // spoken to.
            if (me == null || !GateWarden.StateOf(_warden, out bool intact, out GateWarden.Order order, out string faction)) return;
            if (intact)
            {
                into.Add(GateWarden.Ask.Open);
                if (!GateWarden.Friend(me, faction)) into.Add(GateWarden.Ask.Conduct);
            }
            // Orders depend only on captaincy, so they are offered even when the gate no longer
            // stands.
            if (!FactionQuery.AtLeast(me, faction, FactionRank.Captain)) return;
            if (order != GateWarden.Order.Open) into.Add(GateWarden.Ask.KeepOpen);
            if (order != GateWarden.Order.Barred) into.Add(GateWarden.Ask.Bar);
            if (order != GateWarden.Order.Hours) into.Add(GateWarden.Ask.KeepHours);
        }

        private static string Named(GateWarden.Ask ask) => ask switch
        {
            GateWarden.Ask.Open => "Open the gate",
            GateWarden.Ask.Conduct => "Show the safe-conduct",
            GateWarden.Ask.KeepOpen => "Keep the gate open",
            GateWarden.Ask.Bar => "Bar the gate",
            _ => "Keep the usual hours"
        };

        /// <summary>Rebuild the dealt options only when the set of asks on offer has changed from what was dealt. Skipped while an option is being picked.</summary>
        private void Deal()
        {
            if (InteractionManager.PickingOption) return;
            Offers(Me(), _now);
            // Offers always builds in the same order, so an ordered compare finds a real change,
            // and the listeners are not rebuilt when nothing changed.
            if (Same(_now, _dealt)) return;
            _dealt.Clear();
            _dealt.AddRange(_now);
            _fan.Options.Clear();
            for (int i = 0; i < _dealt.Count; i++)
            {
                // A copy is taken for each iteration because the lambda would otherwise capture
                // the shared loop variable and see its final value.
                int idx = i;
                var o = new InteractionOption { Name = Named(_dealt[i]) };
                o.OnInteract.AddListener(() => _picked = idx);
                _fan.Options.Add(o);
            }
        }

        private static bool Same(List<GateWarden.Ask> a, List<GateWarden.Ask> b)
        {
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++) if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>Headless deals nothing; while this guard is targeted rebuild every frame, otherwise not more than twice a second.</summary>
        private void Update()
        {
            if (Headless.Active) return;
            // While targeted, this runs every frame but still pushes _nextDeal on, so the
            // half-second wait starts from the last deal.
            if (!_targeted && Time.unscaledTime < _nextDeal) return;
            _nextDeal = Time.unscaledTime + 0.5f;
            Deal();
        }

        public bool Interactable
        {
            get => _enabled && isActiveAndEnabled && _warden != null && _warden.IsAlive && _dealt.Count > 0 && !PixelGameHost.IsOpen
                   && (Authority.IsClient || !_warden.Engaged);
            set => _enabled = value;
        }
        public string InteractionText => "Speak to the guard";

        /// <summary>Above the guard's head.</summary>
        public Vector3? PromptAt => transform.position + Vector3.up * 1.6f;

        public void OnInteractionBegin()
        {
            _targeted = true;
            Deal();
        }

        public void OnInteractionEnd() => _targeted = false;

        /// <summary>The picked option's index is stashed by its listener before this runs and read here.</summary>
        public void OnInteracted()
        {
            int picked = _picked;
            // Cleared before acting so a later interaction without a fresh pick gets -1 and is
            // refused.
            _picked = -1;
            Interact(Me(), picked);
        }

        public bool CanInteract(Character actor) =>
            Interactable && actor != null && Vector2.Distance(actor.transform.position, _warden.transform.position) <= 3.5f;

        public void Interact(Character actor, int option)
        {
            // The index and Interactable are checked again here because Interact is public and may
            // get any option.
            if (actor == null || option < 0 || option >= _dealt.Count || !Interactable) return;
            GateWarden.Send(_warden, actor, _dealt[option]);
        }
    }
}
