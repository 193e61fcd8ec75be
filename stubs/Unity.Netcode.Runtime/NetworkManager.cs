// Stands in for Unity Netcode for GameObjects (Unity.Netcode): NetworkManager as one local host that is server, host and client at once, and the clients the host's part connects to it.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkClient
    {
        public ulong ClientId;
    }

    public struct NetworkTime
    {
        private readonly double _time;

        public NetworkTime(double timeSec)
        {
            _time = timeSec;
        }

        public double Time => _time;
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
        internal ulong NextObjectId = 1;
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        private static NetworkManager s_Singleton;

        /// The one local host; made on first use when the scene holds none.
        public static NetworkManager Singleton
        {
            get
            {
                if (s_Singleton == null)
                    s_Singleton = new GameObject("NetworkManager").AddComponent<NetworkManager>();
                return s_Singleton;
            }
        }

        private readonly List<ulong> _connectedClientsIds = new List<ulong> { ServerClientId };
        private readonly Dictionary<ulong, NetworkClient> _connectedClients = new Dictionary<ulong, NetworkClient>
        {
            { ServerClientId, new NetworkClient { ClientId = ServerClientId } },
        };

        // On the host: the clients connected to it, each its own manager. On a client: the host it is connected to.
        private readonly Dictionary<ulong, NetworkManager> _clients = new Dictionary<ulong, NetworkManager>();
        private NetworkManager _host;
        private ulong _localClientId = ServerClientId;
        private ulong _nextClientId = 1;

        public NetworkManager()
        {
            CustomMessagingManager = new CustomMessagingManager(this);
        }

        private void Awake()
        {
            if (s_Singleton == null) s_Singleton = this;
        }

        /// <summary>This manager becomes the Singleton: what runs from now on runs on its player's machine.</summary>
        public void SetSingleton() => s_Singleton = this;

        public bool IsServer => IsListening && _host == null;
        public bool IsHost => IsServer;
        public bool IsClient => IsListening;
        public bool IsConnectedClient => IsListening;
        public bool IsListening => true;
        public bool ShutdownInProgress => false;
        public ulong LocalClientId => _localClientId;

        /// <summary>
        /// Another player joins this host: a client with its own manager (its own named-message handlers) under the
        /// next client id. The host's client list grows and its OnClientConnectedCallback is raised.
        /// </summary>
        public NetworkManager ConnectClient()
        {
            ulong clientId = _nextClientId++;
            var client = new GameObject("NetworkManager (client " + clientId + ")").AddComponent<NetworkManager>();
            client._host = this;
            client._localClientId = clientId;
            _clients[clientId] = client;
            _connectedClientsIds.Add(clientId);
            _connectedClients[clientId] = new NetworkClient { ClientId = clientId };
            OnClientConnectedCallback?.Invoke(clientId);
            return client;
        }

        /// <summary>The host drops a client: it leaves the client list and OnClientDisconnectCallback is raised.</summary>
        public void DisconnectClient(ulong clientId)
        {
            if (!_clients.TryGetValue(clientId, out NetworkManager client)) return;
            _clients.Remove(clientId);
            _connectedClientsIds.Remove(clientId);
            _connectedClients.Remove(clientId);
            OnClientDisconnectCallback?.Invoke(clientId);
            Destroy(client.gameObject);
        }

        // The manager a message for clientId reaches from here: this one, a client of this host, or a client's host.
        internal NetworkManager Peer(ulong clientId)
        {
            if (clientId == _localClientId) return this;
            if (_host != null) return clientId == ServerClientId ? _host : null;
            return _clients.TryGetValue(clientId, out NetworkManager client) ? client : null;
        }

        public CustomMessagingManager CustomMessagingManager { get; }
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();
        public IReadOnlyList<ulong> ConnectedClientsIds => _connectedClientsIds;
        public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients => _connectedClients;

        public NetworkTime ServerTime => new NetworkTime(Time.time);

        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;
    }
}
