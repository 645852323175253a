using System;
using UnityEngine;

namespace Environment
{
    /// <summary>An owner of surface tiles whose tiles can be painted off the main thread: the
    /// painter it hands back must read only what it was given. Null while it has nothing to paint.</summary>
    public interface IPaintsApart
    {
        Func<Vector2Int, Color32[], bool> PaintApart();
    }
}
