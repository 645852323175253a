// Stand-in for Netcode for GameObjects' CustomMessagingManager: the unnamed messages a game sends through the manager.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public class CustomMessagingManager
    {
        public delegate void UnnamedMessageDelegate(ulong clientId, FastBufferReader reader);

        private readonly NetworkManager _manager;

        internal CustomMessagingManager(NetworkManager manager)
        {
            _manager = manager;
        }

        /// <summary>Raised on the main thread for each unnamed message, with the sender's client id (0 for the server).</summary>
        public event UnnamedMessageDelegate OnUnnamedMessage;

        /// <summary>Sends the writer's bytes to one client (from a server) or to the server (from a client, id 0).</summary>
        public void SendUnnamedMessage(ulong clientId, FastBufferWriter messageBuffer, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            _manager.SendMessage(clientId, messageBuffer.Written, messageBuffer.Length, networkDelivery);
        }

        public void SendUnnamedMessage(IReadOnlyList<ulong> clientIds, FastBufferWriter messageBuffer, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (clientIds == null)
            {
                throw new ArgumentNullException(nameof(clientIds));
            }
            byte[] bytes = messageBuffer.Written;
            int length = messageBuffer.Length;
            for (int i = 0; i < clientIds.Count; i++)
            {
                _manager.SendMessage(clientIds[i], bytes, length, networkDelivery);
            }
        }

        internal void Deliver(ulong sender, byte[] data)
        {
            UnnamedMessageDelegate handlers = OnUnnamedMessage;
            if (handlers == null)
            {
                return;
            }
            var reader = new FastBufferReader(data, 0, data.Length);
            try
            {
                handlers(sender, reader);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            finally
            {
                reader.Dispose();
            }
        }
    }
}
