/*
 * Keeps a trigger child under a horse that follows the ground point below its mouth and offers a
 * "Lead" prompt there. Fit creates or reuses that child and binds the horse, and LateUpdate keeps
 * the child in place. Usable gates both the Interactable flag and OnInteracted, which either asks
 * over the network or hands the horse straight to the local player's lead.
 */
using Interaction;
using Player;
using UnityEngine;

namespace Animals
{
    // The prompt that asks a horse to be led. A horse owns one, kept on the ground below its mouth.
    [DisallowMultipleComponent]
    public class HorseLead : MonoBehaviour, IInteractable, IRequestsItself
    {
        private const string Reach = "Lead Reach";
        private Horse _horse;
        private Vector2 _placed;

        public static HorseLead Fit(Horse horse)
        {
            // Looking the child up by name lets repeated calls reuse one object and one component;
            // the collider is only added when the child is new.
            var t = horse.transform.Find(Reach);
            if (t == null)
            {
                t = new GameObject(Reach).transform;
                t.SetParent(horse.transform, false);
                // Objects on this layer are skipped by default raycasts, so the trigger does not
                // block them.
                t.gameObject.layer = LayerMask.NameToLayer("Ignore Raycast");
                var c = t.gameObject.AddComponent<CircleCollider2D>();
                c.isTrigger = true;
                c.radius = 0.3f;
            }
            if (!t.TryGetComponent(out HorseLead lead))
            {
                lead = t.gameObject.AddComponent<HorseLead>();
            }
            lead._horse = horse;
            return lead;
        }

        /// <summary>
        /// The value is recomputed on every read, and writes are ignored.
        /// </summary>
        public bool Interactable { get => Usable(); set { } }
        public string InteractionText => "Lead";

        // How much closer the reach is to the local player than the horse itself.
        public float ReachBehind
        {
            get
            {
                var player = PlayerMovement.Local;
                if (_horse == null || player == null)
                {
                    return 0f;
                }
                Vector2 p = player.transform.position;
                float toHead = ((Vector2)_horse.transform.position - p).sqrMagnitude;
                float toReach = ((Vector2)transform.position - p).sqrMagnitude;
                // The result is always at least 0.01. Example: squared distances of 4 to the horse
                // and 1 to the reach give 3.01, and a reach farther away than the horse gives
                // 0.01.
                return Mathf.Max(0f, toHead - toReach) + 0.01f;
            }
        }

        public Vector3? PromptAt =>
            _horse == null ? (Vector3?)null : (Vector3)(_horse.Mouth + Vector2.up * (kHoldLift * _horse.UnitSize));
        private const float kHoldLift = 0.4f;
        private const float kMovedSq = 0.0004f;
        private const float kStill = 0.5f;
        private const float kFront = 0.55f;
        private const float kWide = 0.25f;
        private const float kOpen = 0.6f;
        private const float kPatience = 0.8f;

        private void LateUpdate()
        {
            if (_horse == null)
            {
                return;
            }
            Vector2 at = _horse.MouthGround;
            // 0.0004 is 0.02 units squared, so smaller drifts are ignored and the z position is
            // kept.
            if ((at - _placed).sqrMagnitude < kMovedSq)
            {
                return;
            }
            _placed = at;
            transform.position = new Vector3(at.x, at.y, transform.position.z);
        }

        private bool Usable()
        {
            if (_horse == null || _horse.Held || _horse.Speed > kStill)
            {
                return false;
            }
            var player = PlayerMovement.Local;
            if (player == null || Net.Authority.IsPuppet(player) || player.Leading == null
                || !player.Leading.CanTake(_horse))
            {
                return false;
            }
            if (Net.Authority.Online && !Net.Npcs.MountNet.MayAsk(_horse))
            {
                return false;
            }
            Vector2 spot = _horse.ToLocal(player.transform.position);
            // This is a widening cone in the horse's local frame. For example, at spot.x = 1.55
            // the allowed |spot.y| is 0.25 + 0.6 × 1 = 0.85.
            return spot.x > kFront
                   && Mathf.Abs(spot.y) < kWide + kOpen * (spot.x - kFront)
                   && _horse.ReinPull(player.transform.position) < kPatience;
        }

        public void OnInteractionBegin() { }
        public void OnInteractionEnd() { }

        public void OnInteracted()
        {
            if (!Usable())
            {
                return;
            }
            PlayerMovement player = PlayerMovement.Local;
            // When online, the request goes to the network and the local Take is skipped.
            if (Net.Authority.Online)
            {
                Net.Npcs.MountNet.AskLead(player, _horse);
                return;
            }
            player.Leading.Take(_horse, false);
        }
    }
}
