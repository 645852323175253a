using System.Collections.Generic;
using Net.Wire;
using UnityEngine;

namespace Net.Replication
{
    /// <summary>The joiner's state, outside the world.
    ///
    /// A join section is the way one system says what a client needs
    /// before it can ask for anything. Peek providers are registered
    /// alongside the sections.
    ///
    /// Providers register here rather than on a replication instance
    /// because the runtime builds a new one for each session, so the
    /// registration has to outlive it.
    /// </summary>
    public static class JoinState
    {
        static readonly List<(string key, JoinSectionWriter write)> Writers = new();
        static readonly List<(string key, JoinAssembler.SectionReader read)> Readers = new();
        static readonly List<PeekHandler> Peeks = new();

        /// <summary>A section the server writes for every join.
        /// Re-registering a key replaces the provider.</summary>
        public static void Write(string key, JoinSectionWriter writer)
        {
            // Removing by key first keeps one entry per key. The list keeps registration order,
            // which ApplyTo replays.
            Writers.RemoveAll(w => w.key == key);
            Writers.Add((key, writer));
            // A server that is already running gets the section now; later ones get it through
            // ApplyTo.
            ReplicationRuntime.Server?.AddJoinSection(key, writer);
        }

        /// <summary>A section the client reads. Re-registering a
        /// key replaces the reader; a section that arrives with no reader
        /// is counted in JoinAssembler.Unread rather than failing.</summary>
        public static void Read(string key, JoinAssembler.SectionReader reader)
        {
            Readers.RemoveAll(r => r.key == key);
            Readers.Add((key, reader));
            // A client that is already running gets the reader now; later ones get it through
            // ApplyTo.
            ReplicationRuntime.Client?.ReadJoin(key, reader);
        }

        /// <summary>An application's peek provider. Ignored if the
        /// same one is already here.</summary>
        public static void Peek(PeekHandler provider)
        {
            // Duplicates are found by delegate equality. Nothing here removes a provider once it
            // is added.
            if (provider == null || Peeks.Contains(provider)) return;
            Peeks.Add(provider);
            ReplicationRuntime.Server?.AddPeek(provider);
        }

        // --- for the runtimes -----------------------------------------

        internal static void ApplyTo(ServerReplication server)
        {
            // Each new runtime is given every registration, in order, when it starts.
            foreach (var (key, write) in Writers) server.AddJoinSection(key, write);
            foreach (var p in Peeks) server.AddPeek(p);
        }

        internal static void ApplyTo(ClientReplication client)
        {
            foreach (var (key, read) in Readers) client.ReadJoin(key, read);
        }

        // Like the other static systems these are cleared when play
        // restarts without a domain reload.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { Writers.Clear(); Readers.Clear(); Peeks.Clear(); }
    }
}
