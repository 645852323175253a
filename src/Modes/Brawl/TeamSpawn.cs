/*
 * Keeps a static list of enabled spawn areas and, through Spot, picks one area of the asked side
 * at random, then a point spread evenly over its disc; gizmos draw each area in its team's colour.
 */
using System;
using System.Collections.Generic;
using Player;
using UnityEngine;

namespace Modes.Brawl
{
    /// <summary>A patch of ground a brawler on this team comes up in.</summary>
    public class TeamSpawn : MonoBehaviour
    {
        /// <summary>1 red, 2 blue.</summary>
        [Tooltip("1 red, 2 blue."), Range(1, 2)] public int side = 1;

        /// <summary>Players come up anywhere within this.</summary>
        [Tooltip("Players come up anywhere within this.")]
        public float radius = 5f;

        /// <summary>
        /// Entries join on enable and leave on disable; ResetStatics empties the list at subsystem
        /// registration, so entries from an earlier play session do not linger.
        /// </summary>
        public static readonly List<TeamSpawn> All = new();

        void OnEnable() => All.Add(this);
        void OnDisable() => All.Remove(this);

        /// <summary>
        /// Scratch list shared by every call to Spot; it is cleared first so old picks never carry
        /// over.
        /// </summary>
        static readonly List<TeamSpawn> Of = new();

        /// <summary>A spot on this team's ground, or no spot when it has none.</summary>
        public static Vector2? Spot(int side, System.Random r)
        {
            Of.Clear();
            foreach (var s in All)
                if (s != null && s.side == side) Of.Add(s);
            if (Of.Count == 0) return null;

            TeamSpawn pick = Of[r.Next(Of.Count)];
            float a = (float)(r.NextDouble() * Mathf.PI * 2);
            // The square root spreads points evenly by area rather than bunching them at the
            // centre: a draw of 0.25 with radius 5 gives 2.5.
            float d = pick.radius * Mathf.Sqrt((float)r.NextDouble());
            return (Vector2)pick.transform.position
                + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * d;
        }

        void OnDrawGizmos()
        {
            Gizmos.color = side == 1 ? new Color(0.8f, 0.2f, 0.2f, 0.8f)
                                     : new Color(0.25f, 0.4f, 0.8f, 0.8f);
            Gizmos.DrawWireSphere(transform.position, radius);
            Gizmos.DrawLine(transform.position + Vector3.left * 0.5f,
                            transform.position + Vector3.right * 0.5f);
            Gizmos.DrawLine(transform.position + Vector3.down * 0.5f,
                            transform.position + Vector3.up * 0.5f);
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => All.Clear();
    }
}
