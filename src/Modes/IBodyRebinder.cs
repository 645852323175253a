using Net;
using Player;

namespace Modes
{
    /// <summary>A body maker that can hand a body left standing back to the slot that returned to it.</summary>
    public interface IBodyRebinder
    {
        /// <summary>The returning slot plays the body again.</summary>
        void Rebind(PlayerSlot slot, PlayerMovement body);
    }
}
