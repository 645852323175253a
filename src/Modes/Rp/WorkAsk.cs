using Interaction;
using Player;
using RP.Jobs;
using UI.Pixel;
using UnityEngine;

namespace Modes.Rp
{
    /// <summary>Walk up to anyone who takes the valley's work and ask whether they have any.</summary>
    public sealed class WorkAsk : MonoBehaviour, IInteractable, IRequestsItself
    {
        /// <summary>The Transform name.</summary>
        public const string Child = "Work";

        /// <summary>How close the player has to be to get leaned on about the work.</summary>
        public const float Reach = 3.2f;

        private Character _body;

        private void Awake()
        {
            _body = GetComponentInParent<Character>();
        }

        /// <inheritdoc/>
        public bool Interactable
        {
            // Bandits, NPC brains that are engaged or asleep, and an open pixel game all hide the
            // prompt. Interact re-reads this, so a prompt that has gone stale cannot act.
            get => isActiveAndEnabled
                && JobsNet.On
                && _body != null
                && _body.IsAlive
                && _body.faction is not Core.Enums.Faction.Bandit
                && _body is not NpcBrain { Engaged: true } and not NpcBrain { Asleep: true }
                && !PixelGameHost.IsOpen;
            // Writes are ignored because availability is worked out again on every read.
            set { }
        }

        /// <inheritdoc/>
        public string InteractionText => JobsNet.PendingFrom(_body) != null ? "Take the work" : JobsNet.HoldsFrom(_body) ? "Ask about my work" : "Ask about work";

        /// <inheritdoc/>
        public Vector3? PromptAt => transform.position + (Vector3.up * 1.6f);

        /// <inheritdoc/>
        public float ReachBehind => 0.1f;

        /// <inheritdoc/>
        public void OnInteractionBegin() { }

        /// <inheritdoc/>
        public void OnInteractionEnd() { }

        /// <inheritdoc/>
        public void OnInteracted() => Interact(Net.Roster.Local?.Body, -1);

        /// <inheritdoc/>
        public void Interact(Character actor, int option)
        {
            if (actor == null || !Interactable) { return; }

            // This is read before anything changes. A standing offer from this body turns the
            // press into accepting it instead of asking again.
            bool take = JobsNet.PendingFrom(_body) != null;

            // The client never stages anything. It names the body in range and waits for what the
            // townsperson comes back with.
            if (Net.Authority.IsClient)
            {
                if (take) { JobsNet.TakeOver(_body); } else { JobsNet.AskOver(_body); }
                return;
            }

            // Without a roster slot the ask is made for the "local" account.
            Net.PlayerSlot slot = Net.Roster.ByBody(actor);
            string account = slot != null ? slot.Account : "local";

            byte result;
            string line;
            JobOutcome outcome;
            if (!take) { (result, line, outcome) = JobsNet.Ask(actor, _body, account); }
            else { (result, line, outcome) = JobsNet.TakeOffer(actor, _body, account); }

            // The jobs that changed go back with the answer.
            var changed = new System.Collections.Generic.List<Job>();
            if (outcome != null)
            {
                // Only one kind of change is sent back. Finished jobs win over moved ones, and
                // moved ones win over the single job. Done and Moved must not be null.
                if (outcome.Done.Count > 0) { changed.AddRange(outcome.Done); }
                else if (outcome.Moved.Count > 0) { changed.AddRange(outcome.Moved); }
                else if (outcome.Job != null) { changed.Add(outcome.Job); }
            }
            // The answer goes out before TellHere runs for the same account.
            JobsNet.Answer(_body, result, line, changed);

            JobsNet.TellHere(account);
        }
    }
}
