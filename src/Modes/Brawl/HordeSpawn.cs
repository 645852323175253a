/*
 * A spawn disc for hordes. Enabled instances sit in a static list, Serves picks the ones active
 * for a line number, and Spot draws a random point inside the disc from the caller's random
 * source.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Modes.Brawl
{
    /// <summary>
    /// A place a horde is set down, for the lines it serves.
    /// </summary>
    public sealed class HordeSpawn : MonoBehaviour
    {
        public float radius = 4f;
        [Tooltip("Used from this line on (its order).")]
        public int fromLine;
        [Tooltip("Used up to this line (its order).")]
        public int untilLine = 99;
        [Tooltip("How many come from here against the others.")]
        [Min(0f)] public float weight = 1f;

        public static readonly List<HordeSpawn> All = new List<HordeSpawn>();

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => All.Clear();
        void OnEnable() { if (!All.Contains(this)) All.Add(this); }
        void OnDisable() => All.Remove(this);

        /// <summary>
        /// Both bounds are inclusive, and a zero weight takes a spawn out of every line.
        /// </summary>
        public bool Serves(int line) => line >= fromLine && line <= untilLine && weight > 0f;

        public Vector2 Spot(System.Random r)
        {
            float a = (float)(r.NextDouble() * Mathf.PI * 2);
            // The square root spreads points evenly over the disc's area; a draw of 0.25 lands at
            // half the radius.
            float d = Mathf.Sqrt((float)r.NextDouble()) * radius;
            return (Vector2)transform.position + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * d;
        }

        void OnDrawGizmos()
        {
            Gizmos.color = new Color(0.8f, 0.2f, 0.2f);
            Gizmos.DrawWireSphere(transform.position, radius);
        }
    }
}
