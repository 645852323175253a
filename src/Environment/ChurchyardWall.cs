/*
 * How a churchyard is closed in: Stone as the default, Wattle, or None.
 */
using UnityEngine;

namespace Environment
{
    public enum ChurchyardWall
    {
        [Tooltip("A stone wall, the gate in it - as round most churches of the 1430s.")]
        Stone = 0,
        [Tooltip("A woven fence: a poor village's.")]
        Wattle = 1,
        None = 2,
    }
}
