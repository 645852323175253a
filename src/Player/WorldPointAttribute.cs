using System;
using UnityEngine;

namespace Player
{
    /// Marks a vector field as a point, optionally naming the transform field
    /// it belongs to.
    [AttributeUsage(AttributeTargets.Field)]
    public class WorldPointAttribute : PropertyAttribute
    {
        /// <summary>
        /// Name of the transform field the point belongs to; null when none is given.
        /// </summary>
        public readonly string transformField;

        public WorldPointAttribute(string transformField = null)
        {
            this.transformField = transformField;
        }
    }
}
