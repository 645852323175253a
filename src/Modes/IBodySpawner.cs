using Net;
using Player;

namespace Modes
{
    /// <summary>What a world makes players' bodies with: one made from a spawn plan, and taken away again.</summary>
    public interface IBodySpawner
    {
        /// <summary>A body for the slot where the plan says, played locally, by its owner, or as a puppet; null when none could be made.</summary>
        PlayerMovement Spawn(PlayerSlot slot, SpawnPlan plan, BodyMode mode);

        /// <summary>Take the slot's body out of the world.</summary>
        void Despawn(PlayerSlot slot, PlayerMovement body);
    }
}
