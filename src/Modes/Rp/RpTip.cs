using Core;
using Net;
using UI.Pixel;
using UnityEngine;

namespace Modes.Rp
{
    // The handful of things somebody playing this for the first time cannot be
    // expected to find on their own: that dying leaves everything on the body, that
    // eating is required, and that being seen taking from a body is theft. Shown
    // once, after they have arrived, so it is read rather than swallowed with the
    // rest of the joining.
    public static class RpTip
    {
        /// <summary>
        /// Once this is set to 1 on this machine, Due no longer arms the tips.
        /// </summary>
        private const string Pref = "rp.valleyTip";

        private static bool _waiting;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _waiting = false;
        }

        public static void Due()
        {
            // Only arms when the tips have never been shown here. Showing waits for Tick.
            if (PlayerPrefs.GetInt(Pref, 0) == 0) _waiting = true;
        }

        // Waits until there is somebody spawned and alive to show it to.
        public static void Tick()
        {
            // Held back while PixelGameHost is open.
            if (!_waiting || PixelGameHost.IsOpen) return;
            PlayerSlot me = Roster.Local;
            if (me?.Body == null || !me.Body.IsAlive) return;

            // Marked as seen and saved before showing, so quitting mid-read does not bring the
            // tips back.
            _waiting = false;
            PlayerPrefs.SetInt(Pref, 1);
            PlayerPrefs.Save();
            Show();
        }

        /// <summary>
        /// Ignores the stored flag, so calling it directly shows the tips every time.
        /// </summary>
        public static void Show()
        {
            Popups.Tip(new[]
            {
                new PopupArt.TipPage
                {
                    Title = "The valley",
                    Rows = new[]
                    {
                        ((string)null, "Die, and all you carried and wore stays on your body for anyone to take. You come back with nothing."),
                        ((string)null, "Your letters stay with you."),
                    },
                },
                new PopupArt.TipPage
                {
                    Title = "Eating",
                    Rows = new[]
                    {
                        ((string)null, "Hunger weakens you. Buy food in the villages, or gather it under fruit trees and in the hedges."),
                    },
                },
                new PopupArt.TipPage
                {
                    Title = "Bodies and chests",
                    Rows = new[]
                    {
                        (Controls.Cap(Control.Interact), "Search the dead and open chests."),
                        ((string)null, "Taking what is not yours is theft if anyone sees it, and word gets round."),
                    },
                },
                new PopupArt.TipPage
                {
                    Title = "Earning",
                    Rows = new[]
                    {
                        ((string)null, "Fell trees and sell the wood to the villagers. Stolen goods fetch little, and not where they were stolen."),
                    },
                },
                new PopupArt.TipPage
                {
                    Title = "Šášov",
                    Rows = new[]
                    {
                        ((string)null, "The castle gate is barred at night. Its men, its allies and those with its safe-conduct are let in."),
                        ((string)null, "Walk in with a drawn sword and the guards will tell you to put it away."),
                    },
                },
                new PopupArt.TipPage
                {
                    Title = "Leaving",
                    Rows = new[]
                    {
                        ((string)null, "Log out from the menu. You stand where you are for a minute before you are gone."),
                    },
                },
            });
        }
    }
}
