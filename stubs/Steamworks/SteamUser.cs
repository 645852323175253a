// Stand-in for Steamworks.NET's SteamUser: the local user's id, auth tickets it issues and checks, and a voice that records nothing.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Steamworks
{
    public static class SteamUser
    {
        private static bool _recording;

        public static CSteamID GetSteamID() => new CSteamID(LocalSteam.UserId);

        /// <summary>A ticket for a web service that checks it against <paramref name="pchIdentity"/>; its bytes come in GetTicketForWebApiResponse_t on RunCallbacks.</summary>
        public static HAuthTicket GetAuthTicketForWebApi(string pchIdentity)
        {
            if (!LocalSteam.Running)
            {
                return HAuthTicket.Invalid;
            }
            var handle = LocalTickets.Issue(pchIdentity ?? "", out byte[] ticket);
            LocalSteam.Post(new GetTicketForWebApiResponse_t
            {
                m_hAuthTicket = handle,
                m_eResult = EResult.k_EResultOK,
                m_cubTicket = ticket.Length,
                m_rgubTicket = ticket,
            });
            return handle;
        }

        public static void CancelAuthTicket(HAuthTicket hAuthTicket) => LocalTickets.Cancel(hAuthTicket);

        public static void StartVoiceRecording() => _recording = true;

        public static void StopVoiceRecording() => _recording = false;

        public static uint GetVoiceOptimalSampleRate() => 48000;

        /// <summary>No microphone: nothing is ever captured.</summary>
        public static EVoiceResult GetVoice(bool bWantCompressed, byte[] pDestBuffer, uint cbDestBufferSize, out uint nBytesWritten)
        {
            nBytesWritten = 0;
            return _recording ? EVoiceResult.k_EVoiceResultNoData : EVoiceResult.k_EVoiceResultNotRecording;
        }

        public static EVoiceResult DecompressVoice(byte[] pCompressed, uint cbCompressed, byte[] pDestBuffer, uint cbDestBufferSize, out uint nBytesWritten, uint nDesiredSampleRate)
        {
            nBytesWritten = 0;
            return EVoiceResult.k_EVoiceResultNoData;
        }
    }

    /// <summary>
    /// Tickets the client issued. A ticket is readable text in UTF-8:
    /// "steam-standin-ticket|&lt;steam id&gt;|&lt;identity&gt;|&lt;random hex&gt;" (see SteamStandIn.ReadTicket).
    /// </summary>
    internal static class LocalTickets
    {
        public const string Prefix = "steam-standin-ticket";

        private static readonly Dictionary<uint, byte[]> _issued = new Dictionary<uint, byte[]>();
        private static readonly HashSet<ulong> _sessions = new HashSet<ulong>();

        public static byte[] Make(string identity)
        {
            string nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
            return Encoding.UTF8.GetBytes(Prefix + "|" + LocalSteam.UserId.ToString(CultureInfo.InvariantCulture) + "|" + identity + "|" + nonce);
        }

        public static HAuthTicket Keep(byte[] ticket)
        {
            var handle = new HAuthTicket((uint)LocalSteam.NewHandle());
            lock (LocalSteam.Gate)
            {
                _issued[handle.m_HAuthTicket] = ticket;
            }
            return handle;
        }

        public static HAuthTicket Issue(string identity, out byte[] ticket)
        {
            ticket = Make(identity);
            return Keep(ticket);
        }

        public static void Cancel(HAuthTicket handle)
        {
            lock (LocalSteam.Gate)
            {
                _issued.Remove(handle.m_HAuthTicket);
            }
        }

        public static EBeginAuthSessionResult Begin(byte[] ticket, int length, ulong steamId)
        {
            if (ticket == null || length <= 0 || length > ticket.Length)
            {
                return EBeginAuthSessionResult.k_EBeginAuthSessionResultInvalidTicket;
            }
            var given = new ReadOnlySpan<byte>(ticket, 0, length);
            lock (LocalSteam.Gate)
            {
                bool ours = false;
                foreach (var issued in _issued.Values)
                {
                    if (given.SequenceEqual(issued)) ours = true;
                }
                if (!ours || !SteamStandIn.ReadTicket(given.ToArray(), out ulong owner, out _) || owner != steamId)
                {
                    return EBeginAuthSessionResult.k_EBeginAuthSessionResultInvalidTicket;
                }
                return _sessions.Add(steamId)
                    ? EBeginAuthSessionResult.k_EBeginAuthSessionResultOK
                    : EBeginAuthSessionResult.k_EBeginAuthSessionResultDuplicateRequest;
            }
        }

        public static void End(ulong steamId)
        {
            lock (LocalSteam.Gate)
            {
                _sessions.Remove(steamId);
            }
        }
    }
}
