using Net;

namespace Modes
{
    /// <summary>What PlayerFlow needs of the world it runs in: who is present, which body a slot
    /// plays, and the making, binding and removing of bodies.</summary>
    public interface IPlayerWorld<TBody> where TBody : class
    {
        /// <summary>The clock lingers and fights are timed by, in seconds.</summary>
        float Now { get; }

        /// <summary>Whether the slot is still in the session.</summary>
        bool Present(PlayerSlot slot);

        /// <summary>The slot now playing the body, or null.</summary>
        PlayerSlot Holding(TBody body);

        /// <summary>The body the slot plays, or null.</summary>
        TBody BodyOf(PlayerSlot slot);

        /// <summary>Make the body the slot's own; null unbinds it.</summary>
        void Bind(PlayerSlot slot, TBody body);

        /// <summary>Whether the body still exists.</summary>
        bool Exists(TBody body);

        /// <summary>Whether the body is alive.</summary>
        bool Alive(TBody body);

        /// <summary>Whether the body is in a fight right now.</summary>
        bool InFight(TBody body);

        /// <summary>A player has joined, before any body is made.</summary>
        void Joined(PlayerSlot slot);

        /// <summary>Make a body for the slot, or null when none is to be made.</summary>
        TBody Make(PlayerSlot slot, SpawnCause why);

        /// <summary>A returning player has taken back the body they left.</summary>
        void Rebind(PlayerSlot slot, TBody body);

        /// <summary>Take the body out of the world.</summary>
        void Unmake(PlayerSlot slot, TBody body);

        /// <summary>One phase of restoring a freshly made body.</summary>
        void Restoring(PlayerSlot slot, TBody body, SpawnCause why, int phase);

        /// <summary>The body is in the world and the slot is playing it.</summary>
        void Spawned(PlayerSlot slot, TBody body, SpawnCause why);
    }
}
