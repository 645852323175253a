using System;
using UnityEngine;

namespace World
{
    /// <summary>
    /// One layer of fog - the material that draws it, and where it sorts among the sprites.
    /// </summary>
    [Serializable]
    public class FogLayer
    {
        public Material material;
        public string sortingLayer = "Default";
        /// <summary>
        /// Within the sorting layer, a higher order draws over a lower one.
        /// </summary>
        public int sortingOrder = 100;
    }
}
