using UnityEngine;

namespace Life
{
    /// <summary>Finds the fires burning in the world.</summary>
    public interface IFireFinder
    {
        bool Any { get; }
        bool Nearest(Vector2 at, float within, out Vector2 fire);
    }
}
