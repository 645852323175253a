using Modes;
using Net.Wire;
using Player;
using UnityEngine;

namespace Net.Persist
{
    /// <summary>The world store's hooks into the rest of the game. Server-only.</summary>
    public static class StoreFlow
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Listen()
        {
            // Removing before adding keeps a repeated Listen from subscribing twice. Removing a
            // handler that is not attached does nothing.
            ModeFlow.Restoring -= OnRestoring;
            ModeFlow.Restoring += OnRestoring;
            ModeFlow.Departed -= OnDeparted;
            ModeFlow.Departed += OnDeparted;
            Roster.Joined     -= OnJoined;
            Roster.Joined     += OnJoined;
        }

        static void OnRestoring(PlayerSlot slot, PlayerMovement body, SpawnCause why, int phase)
        {
            if (!CharacterStore.IsOpen || slot == null) return;

            // A respawn of a character that is already held restores that character again.
            bool respawn = why == SpawnCause.Respawn && CharacterStore.Of(slot) != null;

            // Here only phases 0 and 2 do anything. Other phases are ignored.
            if (why == SpawnCause.StoryMode && !respawn)
            {
                if (phase == 0) CharacterStore.BodyReplaced(slot);                       // the account is leaving the body
                else if (phase == 2) CharacterStore.BodyChanged(body, slot.Account);     // somebody else takes it over
                return;
            }

            CharacterRecord r;
            // Only phase 0 reads the saved file. Later phases and respawns reuse the held record.
            if (phase == 0 && !respawn) r = CharacterStore.Load(slot, out _, out _);     // the save comes first
            else                        r = CharacterStore.Of(slot);
            // NewLife returns a copy, so the held record itself is left as it was.
            if (r != null && (respawn || r.Dead)) r = r.NewLife();
            if (r != null) CharacterStore.RestorePhase(slot, body, r, phase);
        }

        static void OnDeparted(PlayerSlot slot, LeaveReason why)
        {
            if (CharacterStore.IsOpen) CharacterStore.Departed(slot);
        }

        static void OnJoined(PlayerSlot slot)
        {
            if (CharacterStore.IsOpen) CharacterStore.Back(slot);
        }
    }
}
