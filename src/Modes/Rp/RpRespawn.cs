using System.Collections.Generic;
using Net;
using Net.Wire;
using UI.Pixel;
using UnityEngine;

namespace Modes.Rp
{
    // After dying a player is brought back on their own once a while has passed,
    // and is shown how long is left.
    public static class RpRespawn
    {
        // Long enough to read the death and work out what happened, short enough
        // that it is over with.
        public const float After = 30f;

        /// <summary>
        /// at is a deadline in unscaled time, so changes to the time scale don't stretch the wait.
        /// </summary>
        private static readonly List<(PlayerSlot who, float at)> Dead = new List<(PlayerSlot, float)>();

        private static float _until = -1f;
        private static Popups.HeldHint _hint;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Dead.Clear();
            _until = -1f;
            _hint = null;
        }

        public static void RegisterNet()
        {
            NetEvents.On(118, OnRespawning, false);
        }

        public static void Died(PlayerSlot slot)
        {
            if (slot == null) return;
            // Dying again starts the clock again rather than leaving two entries
            // for one player.
            Gone(slot);
            Dead.Add((slot, Time.unscaledTime + After));
            Tell(slot, (int)After);
        }

        public static void Gone(PlayerSlot slot)
        {
            // Walks backwards so RemoveAt leaves the indices still to visit unchanged.
            for (int i = Dead.Count - 1; i >= 0; i--)
                if (Dead[i].who == slot) Dead.RemoveAt(i);
        }

        // Brings back everyone whose time is up. Anyone who has left, or is
        // alive again, is dropped as well.
        public static void Tick()
        {
            if (Dead.Count == 0) return;
            float now = Time.unscaledTime;
            for (int i = Dead.Count - 1; i >= 0; i--)
            {
                if (now < Dead[i].at) continue;
                PlayerSlot slot = Dead[i].who;
                // Checks run in order, so Respawn is tried only for listed slots that are not
                // alive. If it returns false the entry stays and is retried on the next Tick.
                if (slot == null || !Listed(slot)
                    || (slot.Body != null && slot.Body.IsAlive)
                    || ModeFlow.Respawn(slot, SpawnCause.Respawn))
                    Dead.RemoveAt(i);
            }
        }

        // Whether the slot is still in the game.
        private static bool Listed(PlayerSlot slot)
        {
            foreach (PlayerSlot p in Roster.All)
                if (p == slot) return true;
            return false;
        }

        private static void Tell(PlayerSlot who, int seconds)
        {
            if (who.IsLocal) { Show(seconds); return; }
            BitWriter w = BitWriter.Rent();
            // Sent as one byte; After is 30, well within it.
            w.U8((byte)Mathf.Clamp(seconds, 0, 255));
            NetEvents.ToOwner(who, 118, w);
            w.Return();
        }

        private static void OnRespawning(uint tick, ref BitReader r)
        {
            Show(r.U8());
        }

        private static void Show(int seconds)
        {
            _hint?.Done();
            _hint = null;
            // Zero or less clears the countdown instead of showing one.
            if (seconds <= 0) { _until = -1f; return; }

            _until = Time.unscaledTime + seconds;
            _hint = Popups.Hint("Back on your feet in", () => new[] { Left().ToString(System.Globalization.CultureInfo.InvariantCulture) }, "seconds");
        }

        // Taken down once the player is back rather than left to wait out its
        // clock.
        public static void Back()
        {
            // Does nothing when no countdown is being shown.
            if (_hint == null) return;
            _hint.Done();
            _hint = null;
            _until = -1f;
        }

        private static int Left()
        {
            // Rounds up, so 29.2 seconds left reads 30. It never goes below 0.
            return Mathf.Max(0, Mathf.CeilToInt(_until - Time.unscaledTime));
        }
    }
}
