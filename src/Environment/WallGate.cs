/*
 * Marks one way through a battlement wall and keeps a static registry of every enabled marker.
 * Each gate joins All when enabled and leaves it when disabled, and it raises Moved on enabling,
 * disabling, an Inspector edit while active, or a transform move, so listeners can rebuild. A wall
 * reading All turns each gate into a CastleWall.Gate through AsGate, supplying the position along
 * the wall itself.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Environment
{
    /// <summary>
    /// A way through a battlement wall, marked where it goes. The walls build their gateways from what it records -
    /// see CastleWall.Gate.
    /// </summary>
    [ExecuteAlways]
    public class WallGate : MonoBehaviour
    {
        /// <summary>Something changed in one of these, or where one is - the castle rebuilds.</summary>
        public static event System.Action Moved;

        /// <summary>
        /// Kept in the order gates were enabled; a disabled gate is removed, so only active markers
        /// appear.
        /// </summary>
        public static readonly List<WallGate> All = new List<WallGate>();

        /// <summary>
        /// This gate laid out <paramref name="at"/> along the wall.
        /// </summary>
        public CastleWall.Gate AsGate(float at) => new CastleWall.Gate
        {
            at = at, width = width, high = high, arched = arched, frame = frame, barredOut = barredOut, barredIn = barredIn, floored = floored,
            doors = doors, doorStyle = doorStyle, barFromInside = barFromInside, owner = this
        };

        [Tooltip("How wide the way through is, world units."), Range(0.5f, 4f)] public float width = 1.4f;
        [Tooltip("How high the way through is, world units - kept under the walk on top."), Range(0.6f, 6f)] public float high = 2f;
        [Tooltip("A portcullis down across it on the battlements' side - shut: nobody gets through.")] public bool barredOut;
        [Tooltip("A portcullis down across it on the other side.")] public bool barredIn;
        public bool arched = true;
        public WorldLight.HeightVolume.Opening.Frame frame = WorldLight.HeightVolume.Opening.Frame.Stone;
        [Tooltip("Paved through - without, the ground under it shows.")] public bool floored = true;
        [Header("Doors")]
        [Tooltip("Two plank doors hung in it, and at which end: where it comes out on the battlements' side, or the other. A portcullis down at that end is hung there instead.")]
        public CastleWall.GateDoors doors;
        public Fence.DoorStyle doorStyle = Fence.DoorStyle.Banded;
        [Tooltip("Its doors barred shut: they are swung to and the bar slid across, and nobody gets through. Can be set as the game goes.")]
        public bool barred;
        [Tooltip("The bar across its doors is slid across from the side away from the battlements - inside the castle - the orange mark in play. Off: from the battlements' side. From the other side the doors have to be broken.")]
        public bool barFromInside = true;

        private void OnEnable()
        {
            // Cleared first so the first LateUpdate doesn't raise a second Moved for the enable
            // that has just announced itself.
            transform.hasChanged = false;
            // The Contains check keeps each gate listed once even if OnEnable runs again without a
            // matching disable.
            if (!All.Contains(this)) All.Add(this);
            Moved?.Invoke();
        }
        private void OnDisable()
        {
            All.Remove(this);
            Moved?.Invoke();
        }
        /// <summary>
        /// The editor can call OnValidate on inactive objects; the guard keeps those edits from
        /// triggering rebuilds.
        /// </summary>
        private void OnValidate() { if (isActiveAndEnabled) Moved?.Invoke(); }
        private void LateUpdate()
        {
            if (!transform.hasChanged) return;
            // Resetting the flag means each move raises Moved once, not every frame afterwards.
            transform.hasChanged = false;
            Moved?.Invoke();
        }

        private void OnDrawGizmos()
        {
            Gizmos.color = new Color(0.35f, 0.8f, 1f, 0.9f);
            // The centre is raised by half the height so the flat box stands on the marker: with
            // high 2 it spans 0 to 2 above it.
            Gizmos.DrawWireCube(transform.position + Vector3.up * (high * 0.5f), new Vector3(width, high, 0));
        }
    }
}
