using System.Collections.Generic;
using System.Globalization;
using Net;
using Net.Admin;
using Net.Persist;
using Net.Wire;
using UnityEngine;
using static UI.Pixel.Popups;

namespace Modes.Rp
{
    /// <summary>Signing out of the valley: a minute's wait, and then the game.</summary>
    /// <remarks>
    /// Leaving is never immediate. The body stays in the world, frozen, for the whole minute; then the
    /// character is saved and the player is disconnected.
    /// </remarks>
    public static class RpLogout
    {
        /// <summary>Seconds from asking to sign out to being signed out.</summary>
        public const float Wait = 60f;

        /// <summary>
        /// The same id carries the request to the server and the countdown back to the owner.
        /// </summary>
        private const int LogoutMessage = 112;

        /// <summary>
        /// Server side: the unscaled deadline for each slot that is signing out.
        /// </summary>
        private static readonly Dictionary<PlayerSlot, float> Leaving = new();

        /// <summary>Accounts that signed out the long way, so their body need not linger.</summary>
        private static readonly HashSet<string> Out = new(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// This is scratch space so Tick can remove from Leaving after walking it.
        /// </summary>
        private static readonly List<PlayerSlot> Due = new();

        /// <summary>
        /// Client side: -1 means no countdown, and Pending tests for a value above zero.
        /// </summary>
        private static float _until = -1f;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Leaving.Clear();
            Out.Clear();
            _until = -1f;
            _hint = null;
            // Removing the handler first keeps it from being added twice when statics are reset
            // without a domain reload.
            Net.Session.NetSession.Ended -= Over;
            Net.Session.NetSession.Ended += Over;
        }

        /// <summary>Drops the countdown and the hint it carried when the session ends.</summary>
        private static void Over(string why)
        {
            _hint?.Done();
            _hint = null;
            _until = -1f;
            // Out is kept, so LingerFor still answers zero for accounts already signed out.
            Leaving.Clear();
        }

        /// <summary>Registers the messages sign-out is asked and told over.</summary>
        public static void RegisterNet()
        {
            Requests.Handle(LogoutMessage, OnLogout);
            NetEvents.On(LogoutMessage, OnLeaving, false);
        }

        /// <summary>Whether this client's own sign-out clock is running.</summary>
        public static bool Pending => _until > 0f;

        /// <summary>Asks to start or cancel signing out, whichever is the opposite of now.</summary>
        /// <remarks>The answer is what moves their <see cref="Pending"/> flag.</remarks>
        public static void Toggle()
        {
            var w = BitWriter.Rent();
            // The wanted state is sent, not a flip. A repeated true on the server restarts the
            // minute.
            w.Bool(!Pending);
            Requests.Send(LogoutMessage, w, null, null);
            w.Return();
        }

        private static void OnLeaving(uint tick, ref BitReader r)
        {
            // One byte, 0 to 255. Zero means cancelled.
            int seconds = r.U8();

            // Drop whatever hint was up before.
            _hint?.Done();
            _hint = null;

            if (seconds == 0) { _until = -1f; return; }

            // The count starts when the message arrives, so it can trail the server's deadline by
            // the travel time.
            _until = Time.unscaledTime + seconds;
            _hint = Hint("Leaving the valley in", () => new[] { Left().ToString(CultureInfo.InvariantCulture) }, "seconds");
        }

        /// <summary>The whole seconds still on the way out.</summary>
        private static int Left() => Mathf.Max(0, Mathf.CeilToInt(_until - Time.unscaledTime));

        /// <summary>The notice shown while the seconds count down.</summary>
        private static HeldHint _hint;

        /// <summary>How long to leave a body where it stands once its account has gone.</summary>
        /// <remarks>Zero, once, for an account that signed out the long way; otherwise <see cref="Wait"/>.</remarks>
        public static float LingerFor(PlayerSlot slot)
        {
            // They already waited out their minute, so the body goes at once.
            if (slot != null && !string.IsNullOrEmpty(slot.Account) && Out.Remove(slot.Account)) { return 0f; }
            // Every other departure, including a second one for the same account, keeps the body
            // for the full minute.
            return Wait;
        }

        /// <summary>Starts or cancels a player's sign-out.</summary>
        private static Deny OnLogout(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            bool on = args.Bool();

            // The host's own slot cannot sign out this way.
            if (who == null || who.IsLocal || who.Body == null) { return Deny.Gone; }
            // Cancelling stays possible for a dead body. Only starting is refused.
            if (on && !who.Body.IsAlive) { return Deny.NotAllowed; }

            // Asking again while already leaving restarts the full minute.
            if (on) { Leaving[who] = Time.unscaledTime + Wait; }
            else { Leaving.Remove(who); }

            // If World is null, the clock still runs but the body is not frozen.
            AdminCommands.World?.Freeze(who, on);
            Tell(who, on ? (int)Wait : 0);
            return Deny.None;
        }

        /// <summary>Tells the owner how many seconds are left, zero when none.</summary>
        private static void Tell(PlayerSlot who, int seconds)
        {
            var w = BitWriter.Rent();
            // The clamp keeps U8 from wrapping. Without it, 300 would arrive as 44.
            w.U8((byte)Mathf.Clamp(seconds, 0, 255));
            NetEvents.ToOwner(who, LogoutMessage, w);
            w.Return();
        }

        /// <summary>
        /// Puts away everyone whose minute is up.
        /// </summary>
        /// <remarks>
        /// The character is saved before the player is kicked. Anyone whose body is gone or dead before
        /// then is unfrozen and their clock cleared instead.
        /// </remarks>
        public static void Tick()
        {
            if (Leaving.Count == 0) { return; }

            float now = Time.unscaledTime;
            Due.Clear();
            foreach (KeyValuePair<PlayerSlot, float> entry in Leaving)
            {
                // A missing or dead body is collected whatever its deadline.
                if (entry.Key == null || entry.Key.Body == null || !entry.Key.Body.IsAlive) { Due.Add(entry.Key); continue; }
                if (now >= entry.Value) { Due.Add(entry.Key); }
            }

            foreach (PlayerSlot slot in Due)
            {
                // Removing first means each slot is handled once.
                Leaving.Remove(slot);
                if (slot == null) { continue; }

                // Gone or dead before the minute was up: there is nothing here to leave.
                if (slot.Body == null || !slot.Body.IsAlive)
                {
                    AdminCommands.World?.Freeze(slot, false);
                    Tell(slot, 0);
                    continue;
                }

                // The save comes before the kick. Out is filled so that LingerFor returns zero for
                // the body this disconnect leaves.
                CharacterStore.Save(slot, SaveReason.PlayerLeft);
                if (!string.IsNullOrEmpty(slot.Account)) { Out.Add(slot.Account); }
                NetHub.Impl?.Kick(slot.Peer, "You have left the valley.");
            }
        }

        /// <summary>Drops their place in the queue when the body goes for another reason.</summary>
        public static void Gone(PlayerSlot slot)
        {
            // The body is not unfrozen and the owner is not told.
            Leaving.Remove(slot);
        }
    }
}
