/*
 * Connects the body networking layer to the replication runtime. At load it subscribes to the
 * runtime's start and stop events and registers a join-state section that carries the scene key
 * list. On start it installs one Link object as BodyNet.Impl. If a server exists it routes owner
 * inbox packets to the server; if a client exists it installs the stamper, the own-body factory,
 * spawn naming and correction forwarding. Stop takes these hooks back out. During a join the
 * server writes its scene keys, and the client releases scene entities that the list no longer
 * names.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Net.Replication
{
    using Wire;

    public static class BodiesLink
    {
        public const string SceneSection = "e1.scene";
        /// <summary>
        /// The single IBodyNet installed on start; OnStopped clears BodyNet.Impl only while it
        /// still holds this object.
        /// </summary>
        private static readonly Link Instance = new();

        /// <summary>
        /// Reused buffer for WriteScene, cleared before each fill so no keys are carried over from
        /// an earlier join.
        /// </summary>
        private static readonly List<ulong> Keys = new(64);
        /// <summary>
        /// Reused set of the keys read by ReadScene, cleared per message so only the latest list
        /// decides what stays.
        /// </summary>
        private static readonly HashSet<ulong> Alive = new();

        /// <summary>
        /// Set only when a server start subscribed OnInbox, so stop unsubscribes only what was
        /// actually added.
        /// </summary>
        private static bool _listening;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _listening = false;
            Keys.Clear();
            Alive.Clear();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Boot()
        {
            // Removing before adding leaves exactly one handler even if Boot runs more than once.
            ReplicationRuntime.Started -= OnStarted;
            ReplicationRuntime.Started += OnStarted;

            ReplicationRuntime.Stopped -= OnStopped;
            ReplicationRuntime.Stopped += OnStopped;

            // Writer and reader share one section name, so the key list the server writes is the
            // one the client reads.
            JoinState.Write(SceneSection, WriteScene);
            JoinState.Read(SceneSection, ReadScene);
        }

        private static void OnStarted()
        {
            Net.Bodies.BodyNet.Impl = Instance;

            ServerReplication server = ReplicationRuntime.Server;
            ClientReplication client = ReplicationRuntime.Client;

            if (server != null)
            {
                Net.Bodies.OwnerInbox.Listen();
                Net.Bodies.OwnerInbox.Received -= OnInbox;
                Net.Bodies.OwnerInbox.Received += OnInbox;
                _listening = true;
            }

            if (client != null)
            {
                Net.Bodies.BodyNet.Stamper = Stamp;
                EntityRegistry.MakeOwnBody = MakeOwn;

                EntityRegistry.Made -= OnMade;
                EntityRegistry.Made += OnMade;

                client.Corrected += OnCorrected;
            }
        }

        private static void OnStopped()
        {
            if (Net.Bodies.BodyNet.Impl == Instance)
                Net.Bodies.BodyNet.Impl = null;

            Net.Bodies.BodyNet.Stamper = null;
            EntityRegistry.MakeOwnBody = null;
            EntityRegistry.Made -= OnMade;

            if (_listening)
            {
                Net.Bodies.OwnerInbox.Received -= OnInbox;
                _listening = false;
            }
        }

        private static void OnInbox(ulong peer, OwnerStatePacket packet)
        {
            // With no server running, the packet is dropped.
            ReplicationRuntime.Server?.NoteOwnerState(peer, packet);
        }

        private static ushort Stamp()
        {
            ClientReplication client = ReplicationRuntime.Client;
            // Without a client there is no session clock, so the stamp is 0.
            if (client == null) return 0;

            return client.Session.Clock.Stamp(Time.realtimeSinceStartupAsDouble);
        }

        private static GameObject MakeOwn(NetId id, EntityKind kind, ref BitReader appearance, in EntityState state)
        {
            // Takes the whole bytes left in the reader, so 20 remaining bits give a 2-byte skin
            // and the last 4 bits go unread.
            byte[] skin = new byte[appearance.BitsLeft >> 3];
            appearance.Bytes(skin, 0, skin.Length);

            // An empty appearance passes a null skin; if the spawner returns null, so does this
            // factory.
            var body = Net.Bodies.BodySpawner.SpawnOwn(id, state.Position, skin.Length != 0 ? skin : null);
            return body != null ? body.gameObject : null;
        }

        private static void OnMade(NetId id, GameObject go)
        {
            // Only objects that carry a Player.Character are named.
            if (go != null && go.TryGetComponent(out Player.Character character))
                Net.Bodies.BodySpawner.Name(character, id);
        }

        private static void OnCorrected(Correction correction)
        {
            Net.Bodies.OwnerUplink.Correct(in correction);
        }

        private static bool WriteScene(PlayerSlot who, BitWriter data)
        {
            ServerReplication server = ReplicationRuntime.Server;
            if (server == null) return false;

            // Encoded as a variable-length count followed by each key as a 64-bit value; ReadScene
            // reads it back in the same order.
            Keys.Clear();
            server.SceneKeys(Keys);

            data.VarU((uint)Keys.Count);
            for (int index = 0; index < Keys.Count; index++)
                data.U64(Keys[index]);

            return true;
        }

        private static void ReadScene(ref BitReader data)
        {
            uint count = data.VarU();
            // Caps the count before the loop, so a corrupt length fails with a WireException
            // instead of driving a huge read.
            if (count > 100000) throw new WireException($"Scene list of {count}");

            Alive.Clear();

            for (uint index = 0; index < count; index++)
                Alive.Add(data.U64());

            // Scene entities whose keys are absent from Alive are let go; the return value is how
            // many were released, and the log fires only when that is above zero.
            int released = Net.Bodies.SceneEntities.ReleaseUnlisted(Alive);

            if (released > 0)
                Debug.Log($"[net] {released} scene things the world no longer has let go; {Net.Bodies.SceneEntities.Count} held until announced");
        }

        /// <summary>
        /// Answers the body layer's queries from whichever replication side is running, with
        /// fallbacks when neither is.
        /// </summary>
        private sealed class Link : Net.Bodies.IBodyNet
        {
            public ushort SnapAck
            {
                get
                {
                    ClientReplication client = ReplicationRuntime.Client;
                    if (client == null) return 0;

                    // Reports the tick from the client's TakeAcks and discards the second output;
                    // with no client it reports 0.
                    client.TakeAcks(out ushort tick, out _);
                    return tick;
                }
            }

            public uint AckBits
            {
                get
                {
                    ClientReplication client = ReplicationRuntime.Client;
                    // Zero until the client has a core.
                    return client != null && client.HasCore ? client.Core.AckBits : 0u;
                }
            }

            public double ServerTickNow
            {
                get
                {
                    // Server time wins on a host. A client uses its session clock. With neither,
                    // unscaled seconds times 25 serves as the tick, so 2.0 s gives 50.0.
                    if (ReplicationRuntime.Server != null)
                        return ReplicationRuntime.Server.ServerTickNow;

                    ClientReplication client = ReplicationRuntime.Client;
                    return client != null ? client.Session.Clock.ServerTickNow : Time.unscaledTimeAsDouble * 25.0;
                }
            }

            public void Correct(ulong peer, in Correction correction)
            {
                // Both server calls do nothing when no server is running.
                ReplicationRuntime.Server?.Correct(peer, in correction);
            }

            public void CorrectionDone(ulong peer)
            {
                ReplicationRuntime.Server?.ClearCorrection(peer);
            }
        }
    }
}
