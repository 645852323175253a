using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace Interaction
{
    /// <summary>
    /// An extra interaction the player can choose (e.g. "Pet" on the horse).
    /// Hook the behaviour up in the Inspector via <see cref="InteractionOption.OnInteract"/>.
    /// </summary>
    [Serializable]
    public class InteractionOption
    {
        /// <summary>What the ring calls the action ("Talk", "Give", ...).</summary>
        public string Name = "Interact";

        /// <summary>Fired locally when the player picks this action.</summary>
        public UnityEvent OnInteract = new UnityEvent();
    }

    /// <summary>
    /// The extra interactions a character offers, picked from a ring.
    /// </summary>
    public class ExtraInteractions : MonoBehaviour
    {
        /// <summary>A single option runs directly instead of opening the ring.</summary>
        [NonSerialized]
        public bool DirectWhenOne;

        /// <summary>Whether it opens the ring: more than one option, or any at all
        /// where a single one does not run directly.</summary>
        public bool Fans => Options.Count > (DirectWhenOne ? 1 : 0);

        /// <summary>
        /// The count decides Fans. With DirectWhenOne set, one option runs directly and two open
        /// the ring. Without it, any option at all opens the ring.
        /// </summary>
        public List<InteractionOption> Options = new List<InteractionOption>();
    }
}
