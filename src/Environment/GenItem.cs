using System;
using UnityEngine;

namespace Environment
{
    /// <summary>
    /// One prop put down by a plan: where, turned and flipped how, and the pile it is part of (-1
    /// loose). Lift raises it off the pile's top, layer orders it among the pile's parts, and floor is
    /// the storey of the building it stands on (0 the ground).
    /// </summary>
    [Serializable]
    public struct GenItem
    {
        public string prop;
        public Vector2 at;
        public bool flip;
        public int pile;
        public float turn;
        public float lift;
        public int layer;
        public int floor;
    }
}
