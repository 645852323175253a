using Net.Replication;
using Net.Wire;
using Player;
using UnityEngine;

namespace Net.Bodies
{
    /// <summary>
    /// Restores a player's body to full health, on the judge and on the owner's
    /// own machine.
    /// </summary>
    public static class MendNet
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot() => NetEvents.On(MessageKind.Mend, OnMended, atRenderTime: true);

        /// <summary>
        /// Mends the player's body here and, for a remote player while online, tells
        /// the owner to mend its own.
        /// </summary>
        public static void Whole(PlayerSlot player)
        {
            if ((player?.Body) == null)
            {
                return;
            }
            BodyMend.Whole(player.Body);
            // A local player or an offline game needs only the mend above.
            if (player.IsLocal || !Authority.Online) return;
            var message = BitWriter.Rent();
            NetEvents.ToOwner(player, MessageKind.Mend, message);
            message.Return();
        }

        static void OnMended(uint tick, ref BitReader r)
        {
            // The message has no payload, so the receiver mends only its own local body. The
            // deciding side mended in Whole already.
            if (Authority.Decides) return;
            BodyMend.Whole(Roster.Local?.Body);
        }
    }
}
