using System;
using UnityEngine;

namespace Story
{
    /// <summary>Puts a body at a point, the navmesh or the player's scene doesn't matter.</summary>
    public static class Teleport
    {
        /// <summary>Moves whatever it is attached to, dropping any velocity so it does not slide off again.</summary>
        public static void Place(Transform what, Vector2 point)
        {
            // The body's position is set as well as the transform. Otherwise the next physics step
            // puts it back, and the leftover velocity would carry it off.
            if (what.TryGetComponent(out Rigidbody2D body))
            {
                body.position = point;
                body.linearVelocity = Vector2.zero;
            }
            // Only x and y come from the point. z is kept, so depth and sorting do not change.
            what.position = new Vector3(point.x, point.y, what.position.z);
        }
    }

    /// <summary>Moves a character (the player included) or any other object to a point, instantly.</summary>
    [Serializable]
    [StoryMenu("Character/Teleport")]
    public class TeleportAction : InstantAction
    {
        [Tooltip("A character, or any other object.")]
        public Transform what;
        public Transform to;

        protected override void Do(StoryContext ctx)
        {
            // The target's z is dropped here, since Place takes a 2D point.
            if (what != null && to != null) Teleport.Place(what, to.position);
        }

        public override string Describe() => $"Teleport {(what != null ? what.name : "(nothing)")} to {(to != null ? to.name : "(nowhere)")}";

        public override void DrawGizmos(Vector3 owner)
        {
            if (what == null || to == null) return;
            Gizmos.color = Color.magenta;
            Gizmos.DrawLine(what.position, to.position);
        }
    }
}
