/*
 * Keeps a shared static registry of cave openings and announces each change, so listeners can
 * rebuild from it, in edit mode as well as play mode. Enabling lists the component and raises
 * Settled, disabling unlists it and raises Settled again, and inspector edits raise it while
 * active. Look mixes the seed with the position into an integer.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Environment
{
    /// <summary>
    /// An opening in a face of stone: a shelter, an overhang, a deeper cleft.
    /// </summary>
    [ExecuteAlways]
    public class CaveMouth : MonoBehaviour
    {
        [Tooltip("How wide the mouth is, world units.")]
        [Range(0.8f, 8f)]
        public float width = 3.2f;
        [Tooltip("How high the mouth is at its highest, world units - never more than the face leaves over it.")]
        [Range(0.6f, 3f)]
        public float height = 1.5f;
        public int seed = 1;

        public enum Sort
        {
            [Tooltip("A rock shelter: a wide low hollow under the face, its back and floor seen, smoke on its roof from old fires.")]
            Shelter,
            [Tooltip("An overhang: a shelf of rock jutting over a long low hollow, shade under it, its floor dry.")]
            Overhang,
            [Tooltip("A deeper opening: a tall narrow cleft between the blocks, going in black.")]
            Deep
        }
        public Sort sort;

        public int Look
        {
            get
            {
                Vector2 p = (Vector2)transform.position;
                // Position is counted in thirds of a unit and rounded, so seed 1 at (1, 2) gives
                // 7919 + 3*31 + 6 = 8018.
                return seed * 7919 + Mathf.RoundToInt(p.x * 3f) * 31 + Mathf.RoundToInt(p.y * 3f);
            }
        }

        public static readonly List<CaveMouth> All = new List<CaveMouth>();
        public static event Action<CaveMouth> Settled;

        void OnEnable()
        {
            // The Contains check keeps each component listed once, even if OnEnable runs again.
            if (!All.Contains(this)) All.Add(this);
            Settled?.Invoke(this);
        }

        void OnDisable()
        {
            All.Remove(this);
            // Raised after removal, so listeners see the list without this mouth.
            Settled?.Invoke(this);
        }

        void OnValidate()
        {
            // Edits to a disabled or inactive mouth raise nothing.
            if (isActiveAndEnabled) Settled?.Invoke(this);
        }

        void OnDrawGizmosSelected()
        {
            Vector3 o = transform.position;
            Gizmos.color = new Color(0.2f, 0.15f, 0.1f, 0.9f);
            // The base line, then two sides meeting at the apex above the centre.
            Gizmos.DrawLine(o + new Vector3(-width * 0.5f, 0), o + new Vector3(width * 0.5f, 0));
            Gizmos.DrawLine(o + new Vector3(-width * 0.5f, 0), o + new Vector3(0, height));
            Gizmos.DrawLine(o + new Vector3(width * 0.5f, 0), o + new Vector3(0, height));
        }
    }
}
