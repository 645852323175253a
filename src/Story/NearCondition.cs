/*
 * Scans every character for a living one that matches the filter and stands within the radius of a
 * point. In the editor, that radius is drawn around the point.
 */
using System;
using System.Linq;
using Player;
using UnityEngine;

namespace Story
{
    /// <summary>Whether someone is within a distance of a point.</summary>
    [Serializable]
    [StoryMenu("Area/Near")]
    public class NearCondition : StoryCondition
    {
        public Transform point;
        public CharacterFilter who = new CharacterFilter();

        [Min(0.1f)] public float radius = 3f;

        public override bool Check()
        {
            if (point == null) return false;

            foreach (var c in Character.All)
            {
                // Dead characters never count, whatever the filter says.
                if (!c.IsAlive || !who.Matches(c)) continue;
                // Distance is measured in 2D, so depth is ignored. A character exactly at the
                // radius passes.
                if (Vector2.Distance(c.transform.position, point.position) <= radius) return true;
            }

            return false;
        }

        public override string Describe()
        {
            return $"{who} within {radius}m of {(point != null ? point.name : "(none)")}";
        }

        public override void DrawGizmos(Vector3 owner)
        {
            if (point == null) return;
            Gizmos.color = Color.green;
            Gizmos.DrawWireSphere(point.position, radius);
        }
    }
}
