// Stands in for Unity Netcode for GameObjects (Unity.Netcode): NetworkObjectReference, an id that finds its spawned object again.
using System;

namespace Unity.Netcode
{
    public struct NetworkObjectReference : INetworkSerializable, IEquatable<NetworkObjectReference>
    {
        private ulong _networkObjectId;

        public ulong NetworkObjectId => _networkObjectId;

        public NetworkObjectReference(NetworkObject networkObject)
        {
            if (networkObject == null) throw new ArgumentNullException(nameof(networkObject));
            if (!networkObject.IsSpawned) throw new ArgumentException("NetworkObjectReference can only be created from spawned NetworkObjects.");
            _networkObjectId = networkObject.NetworkObjectId;
        }

        /// Finds the spawned object with this id; false when none is spawned under it.
        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            networkManager = networkManager != null ? networkManager : NetworkManager.Singleton;
            networkManager.SpawnManager.SpawnedObjects.TryGetValue(_networkObjectId, out networkObject);
            return networkObject != null;
        }

        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
            => serializer.SerializeValue(ref _networkObjectId);

        public bool Equals(NetworkObjectReference other) => _networkObjectId == other._networkObjectId;
        public override bool Equals(object obj) => obj is NetworkObjectReference other && Equals(other);
        public override int GetHashCode() => _networkObjectId.GetHashCode();

        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);
    }
}
