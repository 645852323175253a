/*
 * Offers the local player's actions on a chest as walk-up prompts. ChoicesFor works out the choice
 * names, and optionally matching callbacks, from the chest's state and the viewer. Build copies
 * them into the ExtraInteractions component added in Awake each time an interaction begins.
 * Interactable rechecks whether any choice exists at most every quarter second of unscaled time.
 * OnInteracted runs the sole action directly, unless an option's own listener already fired.
 */
using System.Collections.Generic;
using Games;
using Net;
using Net.Items;
using UI.Pixel;
using Player;
using UnityEngine;

namespace Interaction
{
    /// <summary>
    /// Walk up to a chest to deal with it.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class TreasuryLock : MonoBehaviour, IInteractable, IRequestsItself
    {
        /// <summary>Assigned before this becomes active; nulling it first retires this option.</summary>
        [System.NonSerialized] public Treasury Treasury;

        /// <summary>
        /// Build refills its Options each time an interaction begins.
        /// </summary>
        private ExtraInteractions _options;
        /// <summary>
        /// Runs parallel to _options.Options by index, so entry i runs when option i is chosen.
        /// </summary>
        private readonly List<System.Action> _actions = new List<System.Action>();
        /// <summary>
        /// An option's listener sets this so that the OnInteracted call after it doesn't run the
        /// action a second time. OnInteracted clears it again.
        /// </summary>
        private bool _picked;
        private bool _any;
        /// <summary>
        /// Starts at -1 so the first read of Interactable refreshes _any.
        /// </summary>
        private float _anyAt = -1f;

        private static Character Viewer() => Roster.Local?.Body;

        private void Awake()
        {
            _options = gameObject.AddComponent<ExtraInteractions>();
            _options.DirectWhenOne = true;
        }

        /// <summary>What this viewer can do with `t`, as names in order, filling `actions` to match (null: names only).</summary>
        public static List<string> ChoicesFor(Treasury t, Character who, List<System.Action> actions = null)
        {
            var names = new List<string>();
            // Keeps names and actions the same length and order when actions is given.
            void Add(string name, System.Action act) { names.Add(name); actions?.Add(act); }
            // A null chest or viewer gives an empty list, so Interactable reports false.
            if (t == null || who == null) return names;

            if (t.CanLift(who)) Add("Carry", () => BountyNet.ChestOp(t, BountyNet.Op.Lift));
            if (t.LedBy(who))
            {
                Add("Change the lock", () => BountyNet.ChestOp(t, BountyNet.Op.ChangeLock));
                if (t.Better is LockKind b) Add(Core.Loc.F("Fit {0} - {1}", new object[] { Core.Loc.T(Treasury.NameOf(b)), Money.Short(Treasury.PriceOf(b)) }),
                                                () => BountyNet.ChestOp(t, BountyNet.Op.Upgrade));
            }
            if (Treasury.Opened != null && t.MemberIs(who)) Add("The faction", () => Treasury.Opened?.Invoke(t.faction, who));
            return names;
        }

        // Carry, change lock - one walk-up prompt per choice.
        private void Build()
        {
            _options.Options.Clear();
            _actions.Clear();
            var names = ChoicesFor(Treasury, Viewer(), _actions);
            for (int i = 0; i < names.Count; i++)
            {
                // This is a per-iteration copy of i. Capturing i itself would leave every listener
                // seeing the final loop value.
                int at = i;
                var option = new InteractionOption { Name = names[i] };
                option.OnInteract.AddListener(() => { _picked = true; if (at < _actions.Count) _actions[at].Invoke(); });
                _options.Options.Add(option);
            }
        }

        public bool Interactable
        {
            get
            {
                if (!isActiveAndEnabled || Treasury == null || Treasury.Carried || PixelGameHost.IsOpen || Lockpicking.IsOpen)
                    return false;
                // Reads at 10.0s and 10.1s both reuse the 10.0s result. The first read after
                // 10.25s recomputes it.
                if (Time.unscaledTime - _anyAt > 0.25f)
                {
                    _anyAt = Time.unscaledTime;
                    _any = ChoicesFor(Treasury, Viewer()).Count > 0;
                }
                return _any;
            }
            // Writes are ignored, because availability comes only from the chest and the viewer.
            set { }
        }
        public string InteractionText => _options != null && _options.Options.Count == 1 ? _options.Options[0].Name
                                                                                        : Treasury != null ? Treasury.Chest.Title : null;
        public float ReachBehind => 0.05f;
        public bool CanInteract(Character actor) => isActiveAndEnabled && Treasury != null && !Treasury.Carried;
        public void OnInteractionBegin() { Build(); }
        public void OnInteractionEnd() { }
        public void OnInteracted() { if (_picked) { _picked = false; return; } if (_actions.Count == 1) _actions[0].Invoke(); }
        public void Interact(Character actor, int option) { OnInteracted(); }
    }
}
