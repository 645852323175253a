using Net.Wire;
using Player;
using UnityEngine;

namespace Net.Items
{
    /// <summary>What <see cref="WorldItems"/> forwards to: the one path that puts an item or a thing into the world.</summary>
    public interface IWorldItems
    {
        GameObject Spawn(ItemData item, int count, Vector2 at, Vector2 velocity, InstanceId inst);
        GameObject SpawnThing(GameObject prefab, Vector2 at, Vector2 velocity, byte[] thingState);
    }
}
