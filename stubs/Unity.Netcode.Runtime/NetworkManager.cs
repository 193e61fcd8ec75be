// Stands in for Unity Netcode for GameObjects (Unity.Netcode): NetworkManager as one local host that is server, host and client at once.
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

        public NetworkManager()
        {
            CustomMessagingManager = new CustomMessagingManager(this);
        }

        private void Awake()
        {
            if (s_Singleton == null) s_Singleton = this;
        }

        public bool IsServer => IsListening;
        public bool IsHost => IsListening;
        public bool IsClient => IsListening;
        public bool IsConnectedClient => IsListening;
        public bool IsListening => true;
        public bool ShutdownInProgress => false;
        public ulong LocalClientId => ServerClientId;

        public CustomMessagingManager CustomMessagingManager { get; }
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();
        public IReadOnlyList<ulong> ConnectedClientsIds => _connectedClientsIds;
        public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients => _connectedClients;

        public NetworkTime ServerTime => new NetworkTime(Time.time);

        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;
    }
}
