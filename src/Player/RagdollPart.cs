using UnityEngine;

namespace Player
{
    /// <summary>
    /// Settings for one of the body parts the <see cref="Ragdoll"/> separates out: where it
    /// pivots, and whether and how it can be cut off.
    /// </summary>
    public class RagdollPart : MonoBehaviour
    {
        /// <summary>
        /// Read by the dismemberment code to decide what losing this part does to the body.
        /// </summary>
        public enum PartKind
        {
            Other,
            Head,
            Arm,
            Leg,
        }

        /// <summary>
        /// Ragdoll uses its defaultHinge for parts that carry no RagdollPart.
        /// </summary>
        public enum HingePoint
        {
            /// <summary>Pivot on the part itself - the right answer for loose things like a weapon.</summary>
            Self,
            /// <summary>Pivot where the part meets the body - the right answer for limbs.</summary>
            Body,
        }

        [Header("Dismemberment")]
        [Tooltip("What losing this part does to the body.")]
        public PartKind kind = PartKind.Other;
        [Tooltip("Where this part pivots. Self swivels on the spot, Body swings off the torso.")]
        public HingePoint hingeAt = HingePoint.Body;
        public bool canBeSevered = true;
        /// <summary>
        /// A weight of 0 means this part is never chosen.
        /// </summary>
        [Tooltip("Relative chance of this part being the one that comes off. 0 never picks it.")]
        public float severWeight = 1f;
        [Tooltip("Spawned as a child of this part when it comes off - a blood particle system, say. " +
                 "Falls back to the one on Dismemberment.")]
        public GameObject severEffect;
        [Tooltip("Where the effect sits on the part, in its local space - the stump end.")]
        public Vector2 severEffectOffset;

        /// <summary>
        /// Once set, it stays set. Ragdoll leaves severed parts out of the corpse.
        /// </summary>
        public bool IsSevered { get; private set; }

        public void MarkSevered() => IsSevered = true;
    }
}
