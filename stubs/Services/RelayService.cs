// Stand-in for Unity Relay: an allocation is a free loopback port, and a join code is a small file naming it in a folder every process on the machine sees.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Unity.Networking.Transport.Relay;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Relay.Models;
using UnityEngine;

namespace Unity.Services.Relay
{
    public static class RelayService
    {
        private static RelayClient _instance;

        static RelayService()
        {
            // A host that exits without stopping its transport still takes its join codes with it.
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => _instance?.ReleaseAll();
        }

        public static RelayClient Instance
        {
            get { return _instance ?? (_instance = new RelayClient()); }
        }

        /// <summary>The host's transport stopped: its allocation ends and its join code stops working.</summary>
        internal static void Release(Guid allocationId)
        {
            _instance?.Release(allocationId);
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _instance?.ReleaseAll();
            _instance = null;
        }
    }

    /// <summary>
    /// What <see cref="RelayService.Instance"/> hands out. The code files live in the folder named by
    /// the RELAY_DIR environment variable, else in a folder of the system's temp folder; each holds
    /// the address, port, allocation id and the host's process id, so a code whose host has gone is
    /// refused as unknown.
    /// </summary>
    public sealed class RelayClient
    {
        public const int MostConnections = 100;

        // Relay's error codes, as the game reads them.
        private const int BadRequest = 15400;
        private const int Unauthorized = 15401;
        private const int EntityNotFound = 15404;
        private const int JoinCodeNotFound = 15009;

        private const string CodeLetters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        private const int CodeLength = 6;

        private readonly Dictionary<Guid, Allocation> _hosted = new Dictionary<Guid, Allocation>();
        private readonly Dictionary<Guid, string> _codes = new Dictionary<Guid, string>();

        internal RelayClient()
        {
        }

        /// <summary>The folder the join codes are written to.</summary>
        public static string CodeFolder
        {
            get
            {
                string named = Environment.GetEnvironmentVariable("RELAY_DIR");
                return string.IsNullOrEmpty(named) ? Path.Combine(Path.GetTempPath(), "unity-relay") : named;
            }
        }

        /// <summary>Reserves a free loopback port for a host expecting up to <paramref name="maxConnections"/> guests.</summary>
        public async Task<Allocation> CreateAllocationAsync(int maxConnections, string region = null)
        {
            await Task.Yield();
            SignedIn();
            if (maxConnections < 1 || maxConnections > MostConnections)
            {
                throw new RelayServiceException(BadRequest, "maxConnections must be between 1 and " + MostConnections + ".");
            }
            var allocation = new Allocation(Guid.NewGuid(), IPAddress.Loopback.ToString(), FreePort(), region ?? "local");
            lock (_hosted)
            {
                _hosted[allocation.AllocationId] = allocation;
            }
            return allocation;
        }

        /// <summary>The allocation's join code, written where guests on the machine can find it; the same code when asked again.</summary>
        public async Task<string> GetJoinCodeAsync(Guid allocationId)
        {
            await Task.Yield();
            SignedIn();
            Allocation allocation;
            lock (_hosted)
            {
                if (!_hosted.TryGetValue(allocationId, out allocation))
                {
                    throw new RelayServiceException(EntityNotFound, "allocation not found");
                }
                if (_codes.TryGetValue(allocationId, out string known))
                {
                    return known;
                }
            }
            Directory.CreateDirectory(CodeFolder);
            while (true)
            {
                string code = NewCode();
                string path = CodePath(code);
                try
                {
                    using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
                    using (var writer = new StreamWriter(file))
                    {
                        writer.WriteLine(allocation.Address);
                        writer.WriteLine(allocation.Port);
                        writer.WriteLine(allocation.AllocationId);
                        writer.WriteLine(Environment.ProcessId);
                    }
                }
                catch (IOException) when (File.Exists(path))
                {
                    continue;
                }
                lock (_hosted)
                {
                    _codes[allocationId] = code;
                }
                return code;
            }
        }

        /// <summary>The host's endpoint behind a join code; an unknown code, or one whose host has gone, fails with Relay's join-code-not-found.</summary>
        public async Task<JoinAllocation> JoinAllocationAsync(string joinCode)
        {
            await Task.Yield();
            SignedIn();
            string code = (joinCode ?? "").Trim().ToUpperInvariant();
            string path = code.Length == CodeLength && code.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 ? CodePath(code) : null;
            string[] lines;
            try
            {
                lines = path != null ? File.ReadAllLines(path) : null;
            }
            catch (IOException)
            {
                lines = null;
            }
            if (lines == null || lines.Length < 4
                || !ushort.TryParse(lines[1], out ushort port)
                || !Guid.TryParse(lines[2], out Guid allocationId)
                || !int.TryParse(lines[3], out int hostProcess))
            {
                throw new RelayServiceException(JoinCodeNotFound, "join code not found");
            }
            if (!Running(hostProcess))
            {
                TryDelete(path);
                throw new RelayServiceException(JoinCodeNotFound, "join code not found");
            }
            return new JoinAllocation(allocationId, lines[0], port);
        }

        internal void Release(Guid allocationId)
        {
            string code;
            lock (_hosted)
            {
                _hosted.Remove(allocationId);
                if (!_codes.TryGetValue(allocationId, out code))
                {
                    return;
                }
                _codes.Remove(allocationId);
            }
            TryDelete(CodePath(code));
        }

        internal void ReleaseAll()
        {
            List<Guid> ids;
            lock (_hosted)
            {
                ids = new List<Guid>(_hosted.Keys);
            }
            foreach (Guid id in ids)
            {
                Release(id);
            }
        }

        private static void SignedIn()
        {
            if (!AuthenticationService.Instance.IsSignedIn)
            {
                throw new RelayServiceException(Unauthorized, "not signed in");
            }
        }

        private static string CodePath(string code)
        {
            return Path.Combine(CodeFolder, code + ".txt");
        }

        private static string NewCode()
        {
            var code = new char[CodeLength];
            for (int i = 0; i < code.Length; i++)
            {
                code[i] = CodeLetters[RandomNumberGenerator.GetInt32(CodeLetters.Length)];
            }
            return new string(code);
        }

        private static ushort FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            try
            {
                return (ushort)((IPEndPoint)probe.LocalEndpoint).Port;
            }
            finally
            {
                probe.Stop();
            }
        }

        private static bool Running(int processId)
        {
            try
            {
                using (Process process = Process.GetProcessById(processId))
                {
                    return !process.HasExited;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static void TryDelete(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>A Relay call that failed; <see cref="RequestFailedException.ErrorCode"/> says why.</summary>
    public class RelayServiceException : RequestFailedException
    {
        public RelayServiceException(int errorCode, string message)
            : base(errorCode, message)
        {
        }
    }
}

namespace Unity.Services.Relay.Models
{
    /// <summary>A host's allocation: the loopback endpoint its transport will listen on.</summary>
    public class Allocation
    {
        internal Allocation(Guid allocationId, string address, ushort port, string region)
        {
            AllocationId = allocationId;
            Address = address;
            Port = port;
            Region = region;
        }

        public Guid AllocationId { get; }

        public string Region { get; }

        internal string Address { get; }

        internal ushort Port { get; }
    }

    /// <summary>A guest's side of an allocation: the host's loopback endpoint to connect to.</summary>
    public class JoinAllocation
    {
        internal JoinAllocation(Guid allocationId, string address, ushort port)
        {
            AllocationId = allocationId;
            Address = address;
            Port = port;
        }

        public Guid AllocationId { get; }

        internal string Address { get; }

        internal ushort Port { get; }
    }

    public static class AllocationUtils
    {
        public static RelayServerData ToRelayServerData(this Allocation allocation, string connectionType)
        {
            if (allocation == null)
            {
                throw new ArgumentNullException(nameof(allocation));
            }
            return new RelayServerData(allocation.Address, allocation.Port, allocation.AllocationId, Checked(connectionType), true);
        }

        public static RelayServerData ToRelayServerData(this JoinAllocation allocation, string connectionType)
        {
            if (allocation == null)
            {
                throw new ArgumentNullException(nameof(allocation));
            }
            return new RelayServerData(allocation.Address, allocation.Port, allocation.AllocationId, Checked(connectionType), false);
        }

        private static string Checked(string connectionType)
        {
            switch (connectionType)
            {
                case "udp":
                case "dtls":
                case "ws":
                case "wss":
                    return connectionType;
                default:
                    throw new ArgumentException("Unknown relay connection type '" + connectionType + "' (udp, dtls, ws or wss).", nameof(connectionType));
            }
        }
    }
}
