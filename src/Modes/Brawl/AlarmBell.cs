using System.Collections.Generic;
using Interaction;
using UnityEngine;

namespace Modes.Brawl
{
    /// <summary>
    /// A side's alarm bell: only that side rings it, while a capture is
    /// running, and the ringing is passed on to <see cref="CaptureChest"/>.
    /// </summary>
    public class AlarmBell : MonoBehaviour, IInteractable, IRequestsItself
    {
        /// <summary>1 red, 2 blue.</summary>
        [Tooltip("1 red, 2 blue: whose bell it is - only they ring it, and they are told when it rings.")]
        [Range(1, 2)]
        public int side = 1;

        /// <summary>Where it is, as its side is told ("the red compound's bell"); empty: its side's name.</summary>
        [Tooltip("Where it is, as its side is told (\"the red compound's bell\"); empty: its side's name.")]
        public string place = "";

        /// <summary>Strokes a ringing tolls, and seconds between them.</summary>
        [Tooltip("Strokes a ringing tolls, and seconds between them.")]
        public int strokes = 8;

        /// <summary>
        /// Seconds between strokes.
        /// </summary>
        public float stroke = 0.9f;

        /// <summary>
        /// The bells that are enabled now, kept by OnEnable and OnDisable.
        /// </summary>
        public static readonly List<AlarmBell> All = new();

        public string InteractionText => "Ring the bell";
        public Vector3? PromptAt => transform.position + Vector3.up * 1.2f;
        public bool Interactable { get; set; } = true;

        /// <summary>Only its own side, while a capture is running.</summary>
        public bool CanInteract(Player.Character actor)
            => CaptureChest.Active && actor != null && Skirmish.SideOf(actor) == side;

        public void OnInteractionBegin() { }
        public void OnInteractionEnd() { }

        public void OnInteracted() => CaptureChest.AskBell(this);

        private void OnEnable() => All.Add(this);
        private void OnDisable() => All.Remove(this);

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            All.Clear();
        }

        /// <summary>Left to right, bottom to top.</summary>
        private static readonly List<AlarmBell> Order = new();

        /// <summary>
        /// Sorts every time it is read. Indexes shift when a bell is enabled, disabled or moved.
        /// </summary>
        public int Index => Sorted().IndexOf(this);

        /// <summary>The bell a menu's index refers to, or null.</summary>
        public static AlarmBell At(int index)
        {
            List<AlarmBell> sorted = Sorted();
            return index >= 0 && index < sorted.Count ? sorted[index] : null;
        }

        private static List<AlarmBell> Sorted()
        {
            // One shared list is reused: a list returned earlier is overwritten by the next call.
            Order.Clear();
            foreach (AlarmBell bell in All)
                if (bell != null) Order.Add(bell);
            Order.Sort((a, b) =>
            {
                Vector2 pa = a.transform.position, pb = b.transform.position;
                // x first, then y on a tie: (-1, 9) comes before (0, 5), which comes before (0,
                // 7).
                return pa.x == pb.x ? pa.y.CompareTo(pb.y) : pa.x.CompareTo(pb.x);
            });
            return Order;
        }

        /// <summary>What prompts and messages call it.</summary>
        public string Place => string.IsNullOrEmpty(place) ? Skirmish.SideName(side) + "'s bell" : place;

        private void OnDrawGizmos()
        {
            Gizmos.color = side == 1
                ? new Color(0.8f, 0.2f, 0.2f, 0.8f)
                : new Color(0.25f, 0.4f, 0.8f, 0.8f);
            // Reach is drawn as the sphere's radius.
            Gizmos.DrawWireSphere(transform.position, Reach);
        }

        public const float Reach = 2.5f;

        public const float Every = 20f;
    }
}
