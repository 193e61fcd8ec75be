// Stands in for Unity Netcode for GameObjects (Unity.Netcode): CustomMessagingManager, named messages delivered to the handlers registered on the receiving manager.
using System;
using System.Collections.Generic;
using Unity.Collections;

namespace Unity.Netcode
{
    public enum NetworkDelivery
    {
        Unreliable,
        UnreliableSequenced,
        Reliable,
        ReliableSequenced,
        ReliableFragmentedSequenced,
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager _manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager) { _manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;

        public void UnregisterNamedMessageHandler(string name) => _handlers.Remove(name);

        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
            => SendNamedMessage(messageName, _manager.ConnectedClientsIds, messageStream, networkDelivery);

        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            foreach (ulong clientId in clientIds)
                SendNamedMessage(messageName, clientId, messageStream, networkDelivery);
        }

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            // The message reaches the handlers registered on the manager of that client, if it is connected.
            NetworkManager target = _manager.Peer(clientId);
            if (target == null || !target.CustomMessagingManager._handlers.TryGetValue(messageName, out HandleNamedMessageDelegate handler)) return;
            // The handler runs on the receiving player's machine, where that player's manager is the Singleton.
            NetworkManager local = NetworkManager.Singleton;
            target.SetSingleton();
            try
            {
                using (var reader = new FastBufferReader(messageStream, Allocator.Temp))
                    handler(_manager.LocalClientId, reader);
            }
            finally
            {
                local.SetSingleton();
            }
        }
    }
}
