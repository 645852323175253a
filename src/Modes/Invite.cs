using System;
using Core;
using Net.Session;
using Steamworks;
using UI.Pixel;
using UnityEngine;

namespace Modes
{
    /// <summary>
    /// Joins from a Steam friends list. While a session is live and has an invite key,
    /// the "connect" rich-presence key carries <c>-connect</c> with the address and
    /// <c>-invite</c> with the key; a join requested from the friends list hands that
    /// line back here, and it is turned into a join on the connect screen.</summary>
    public static class Invite
    {
        /// <summary>Where the session is listening, while it is going.</summary>
        public static string Address;

        private static string _mine;
        /// <summary>
        /// Held in a field so the callback object stays referenced while the hook is wanted.
        /// </summary>
        private static Callback<GameRichPresenceJoinRequested_t> _asked;
        private static bool _hooked;

        /// <summary>The key the server limits its players by, from the `password` option.
        /// The `invitekey` option still answers too.</summary>
        public static string Server => Clean(ModeArgs.Current.ExtraValue("password"))
            ?? Clean(ModeArgs.Current.ExtraValue("invitekey"));

        /// <summary>Whether the session was started with an `invitekey` option.</summary>
        public static bool Unlisted => Clean(ModeArgs.Current.ExtraValue("invitekey")) != null;

        /// <summary>The invite key this session publishes, from the last invite taken or the
        /// `invite` option. Null where there is none.</summary>
        public static string Mine
        {
            // A key that was set wins over the option. Setting null or blank brings the option
            // back.
            get => _mine ?? Clean(ModeArgs.Current.ExtraValue("invite"));
            set => _mine = Clean(value);
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _mine    = null;
            Address  = null;
            _asked   = null;
            // Clearing the flag lets Hook run again after a fresh start.
            _hooked  = false;
        }

        /// <summary>
        /// "  abc " gives "abc"; null, empty or all-blank give null.
        /// </summary>
        private static string Clean(string word) =>
            string.IsNullOrWhiteSpace(word) ? null : word.Trim();

        /// <summary>Listen for friends-list joins. Once, and only where Steam is ready.</summary>
        public static void Hook()
        {
            // Once hooked, further calls do nothing. Before Steam is ready it does nothing and can
            // be called again later.
            if (_hooked || !Steam.Ready)
            {
                return;
            }
            _hooked = true;
            _asked  = Callback<GameRichPresenceJoinRequested_t>.Create(e => Asked(e.m_rgchConnect));
            // These are lambdas, so they cannot be unsubscribed later.
            NetSession.Live  += _ => Present();
            NetSession.Ended += _ => Clear();
        }

        /// <summary>Called before the connection attempt: the address the join names, with
        /// the port added where the address has no colon.</summary>
        public static void Joining(string address, ushort port)
            => Address = string.IsNullOrEmpty(address) ? null
                       : address.Contains(":") ? address : address + ":" + port;

        private static void Present()
        {
            // Only when Steam is ready, the process does not decide for the session, and
            // there is both a key and an address to publish.
            if (!Steam.Ready || Net.Authority.Decides || Mine == null || Address == null)
            {
                return;
            }
            // The "connect" presence key is what puts the join option in front of the
            // player's friends, and what a join from that list is then handed.
            SteamFriends.SetRichPresence("connect", "-connect " + Address + " -invite " + Mine);

            // Status is set only along with the connect line, after the same checks.
            SteamFriends.SetRichPresence("status", "In the event");
        }

        private static void Clear()
        {
            if (Steam.Ready)
            {
                // This clears every rich-presence key, connect and status alike.
                SteamFriends.ClearRichPresence();
            }
        }

        private static void Asked(string line)
        {
            string address = null, key = null;
            var words = (line ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i + 1 < words.Length; i++)
            {
                if (words[i] == "-connect")  { address = words[i + 1]; }
                if (words[i] == "-invite")   { key = words[i + 1]; }
            }
            // Without an address nothing is taken, not even the key.
            if (address == null)
            {
                return;
            }
            // The key is stored before the menu check, so a refused join still replaces Mine; a
            // missing key falls back to the option.
            Mine = key;

            // Every friends-list join goes through the brawl mode, whatever the friend is playing.
            var brawl = GameModes.Find("brawl");
            if (brawl == null || !MainMenu.IsUp)
            {
                // Mid-level: say what was refused, rather than going silent about a join
                // somebody clicked.
                Debug.Log("Invite: leave the game to the main menu, then take the invite again");
                return;
            }
            var invited = new ListedGame
            {
                Name    = "Invited",
                Address = address,
                Up      = true,
                Pinned  = true,
            };
            ConnectScreen.JoinListed(brawl, new ConnectOptions
            {
                Pages  = ConnectPages.Join,
                Start  = ConnectPages.Join,
                Plain  = true,
                Direct = true,
            }, invited);
        }
    }
}
