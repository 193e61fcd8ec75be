// Stands in for Unity Netcode for GameObjects (Unity.Netcode): NetworkObject that keeps its spawn state, ids and owner on the local host.
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public sealed class NetworkObject : MonoBehaviour
    {
        public uint GlobalObjectIdHash;
        public bool DontDestroyWithOwner;
        public bool SynchronizeTransform = true;
        public bool SceneMigrationSynchronization = true;

        public bool IsSpawned { get; private set; }
        public ulong NetworkObjectId { get; private set; }
        /// <summary>
        /// The owner is fixed to the server's client id in this stub; in Netcode each object tracks
        /// its own owner, which can change through ownership changes.
        /// </summary>
        public ulong OwnerClientId => NetworkManager.ServerClientId;
        public bool IsOwner => OwnerClientId == NetworkManager.Singleton.LocalClientId;
        public NetworkManager NetworkManager => NetworkManager.Singleton;

        private List<NetworkBehaviour> Behaviours()
        {
            var list = new List<NetworkBehaviour>();
            foreach (NetworkBehaviour behaviour in GetComponentsInChildren<NetworkBehaviour>(true))
                if (behaviour.NetworkObject == this) list.Add(behaviour);
            return list;
        }

        internal ushort GetBehaviourIndex(NetworkBehaviour behaviour)
        {
            int index = Behaviours().IndexOf(behaviour);
            return index < 0 ? (ushort)0 : (ushort)index;
        }

        public NetworkBehaviour GetNetworkBehaviourAtOrderIndex(ushort index)
        {
            List<NetworkBehaviour> list = Behaviours();
            return index < list.Count ? list[index] : null;
        }

        public void Spawn(bool destroyWithScene = false)
        {
            if (IsSpawned) return;
            NetworkSpawnManager spawnManager = NetworkManager.SpawnManager;
            NetworkObjectId = spawnManager.NextObjectId++;
            spawnManager.SpawnedObjects[NetworkObjectId] = this;
            IsSpawned = true;
            foreach (NetworkBehaviour behaviour in Behaviours()) behaviour.OnNetworkSpawn();
        }

        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) return;
            foreach (NetworkBehaviour behaviour in Behaviours()) behaviour.OnNetworkDespawn();
            NetworkManager.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            IsSpawned = false;
            if (destroy) Destroy(gameObject);
        }

        /// <summary>
        /// Here the object is always reparented and true is returned; Netcode's TrySetParent can
        /// refuse and return false, for example when the caller lacks authority.
        /// </summary>
        public bool TrySetParent(Transform parent, bool worldPositionStays = true)
        {
            transform.SetParent(parent, worldPositionStays);
            return true;
        }
    }
}
