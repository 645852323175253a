/*
 * Marks the places where beasts are bought and sold. Each enabled counter registers itself in a
 * shared static list, and Near scans that list to tell whether a point lies within reach of any
 * counter. Interacting with a counter opens the herdsman market for the character near it. This
 * works only while husbandry runs locally or as a client and no pixel game is open.
 */
using System.Collections.Generic;
using Interaction;
using UnityEngine;

namespace RP.Husbandry.Glue
{
    /// <summary>The livestock merchant's counter: folk walk up to it to buy or sell beasts.</summary>
    public class LivestockCounter : MonoBehaviour, IInteractable, IRequestsItself
    {
        /// <summary>
        /// Every enabled counter is listed here: OnEnable adds it, OnDisable removes it, and
        /// ResetStatics empties the list when subsystems register, so no entry outlives its play
        /// session.
        /// </summary>
        static readonly List<LivestockCounter> All = new List<LivestockCounter>();

        [UnityEngine.RuntimeInitializeOnLoadMethodAttribute(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            All.Clear();
        }

        void Awake()
        {
            // A counter placed without any 2D collider gets a trigger circle of radius 0.7; a
            // collider already on the object is left as it is.
            if (GetComponent<Collider2D>() == null)
            {
                var c = gameObject.AddComponent<CircleCollider2D>();
                c.isTrigger = true;
                c.radius = 0.7f;
            }
        }

        void OnEnable() => All.Add(this);
        void OnDisable() => All.Remove(this);

        public static bool Near(Vector2 at, float reach)
        {
            // Squared distances are compared: with reach 2, a counter 1.5 away gives 2.25, which
            // is within 4, so it counts. Destroyed entries fail the null check and are skipped.
            foreach (var c in All)
                if (c != null && ((Vector2)c.transform.position - at).sqrMagnitude <= reach * reach) return true;
            return false;
        }

        public bool Interactable
        {
            get => isActiveAndEnabled && (Husbandry.Active || Husbandry.AsClient) && !UI.Pixel.PixelGameHost.IsOpen;
            set { }
        }

        public string InteractionText { get => "Buy or sell beasts"; }

        public void OnInteractionBegin() { }

        public void OnInteractionEnd() { }

        /// <summary>
        /// The actor is whoever Husbandry.HereNear finds at the counter's position; the option -1
        /// is not used by Interact.
        /// </summary>
        public void OnInteracted() => Interact(Husbandry.HereNear(transform.position), -1);

        public bool CanInteract(Player.Character actor)
            => Interactable && actor != null;

        public void Interact(Player.Character actor, int option)
            => Husbandry.OpenHerdsman(actor);
    }
}
