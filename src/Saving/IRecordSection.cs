using Net;
using Newtonsoft.Json.Linq;
using Player;

namespace Saving
{
    /// <summary>
    /// A part of one player's record kept under its key (see <see cref="Stores"/>): captured from
    /// and restored to his body, once for each phase, 0 to 2.
    /// </summary>
    public interface IRecordSection
    {
        string Key { get; }

        /// <summary>The section's state for this player; null leaves it out of his record.</summary>
        JToken Capture(PlayerMovement body, PlayerSlot who);

        void Restore(PlayerMovement body, PlayerSlot who, JToken data, int phase);
    }
}
