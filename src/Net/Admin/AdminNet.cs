using System;
using Net.Wire;
using UnityEngine;

namespace Net.Admin
{
    /// <summary>Where the command lines players type reach the admin console.</summary>
    public static class AdminNet
    {
        public const string NotYet = "Not yet - you are still coming in.";
        public const string NoConsole = "This village has no console.";

        public static AdminConsole Console { get; set; }

        internal static void Live(Role role)
        {
            var net = NetHub.Impl;
            if (net == null || !net.IsServer) return;
            // Console is read when a peer leaves, so a console set after this call still forgets
            // that peer.
            net.PeerLeft += peer => { Console?.Forget(peer); };
        }

        /// <summary>Cleared on each start, so no console outlives its session.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => Console = null;

        /// <summary>Who a line of the audit log is written as: the village name, and the account.</summary>
        public static string IssuerOf(PlayerSlot who)
        {
            if (who == null) return "";
            // Written as "Name (Account)"; AccountOf takes the account back out.
            if (!string.IsNullOrEmpty(who.Name)) return who.Name + " (" + who.Account + ")";
            return who.Account ?? "";
        }

        public static string AccountOf(string issuer)
        {
            // Anything not ending in ')' is taken as the account itself.
            if (string.IsNullOrEmpty(issuer) || issuer[issuer.Length - 1] != ')') return issuer;
            int open = issuer.LastIndexOf(" (", StringComparison.Ordinal);
            // Splits at the last " (": "Ann (acc7)" gives open 3 and returns "acc7".
            return open < 0 ? issuer : issuer.Substring(open + 2, issuer.Length - open - 3);
        }

        /// <summary>One line a player typed, run through the console; someone not yet seated is told
        /// to wait.</summary>
        public static string Run(ulong peer, PlayerSlot who, string line, double now)
            => who == null ? NotYet
               : Console != null ? Console.RunForPlayer(peer, IssuerOf(who), who.Roles, line, now)
               : NoConsole;
    }
}
