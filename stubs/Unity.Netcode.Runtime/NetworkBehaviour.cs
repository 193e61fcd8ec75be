// Stands in for Unity Netcode for GameObjects (Unity.Netcode): NetworkBehaviour on the local host; RPCs run in place.
using UnityEngine;

namespace Unity.Netcode
{
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        protected enum __RpcExecStage
        {
            None = 0,
            Send = 1,
            Execute = 2,
        }

        protected __RpcExecStage __rpc_exec_stage = __RpcExecStage.None;

        public NetworkManager NetworkManager => NetworkManager.Singleton;

        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();

        public bool IsServer => NetworkManager.IsServer;
        public bool IsClient => NetworkManager.IsClient;
        public bool IsHost => NetworkManager.IsHost;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : NetworkManager.ServerClientId;
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;

        public ushort NetworkBehaviourId
        {
            get
            {
                NetworkObject owner = NetworkObject;
                return owner != null ? owner.GetBehaviourIndex(this) : (ushort)0;
            }
        }

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        public virtual void OnDestroy() { }

        /// Starts a client RPC send. Only this host listens, so the payload is written and then dropped.
        protected FastBufferWriter __beginSendClientRpc(uint rpcMethodId, ClientRpcParams clientRpcParams, RpcDelivery rpcDelivery)
            => new FastBufferWriter(1024, Unity.Collections.Allocator.Temp, 65536);

        /// Ends a client RPC send: the host is also a client, so the call goes on to run its body here.
        protected void __endSendClientRpc(ref FastBufferWriter bufferWriter, uint rpcMethodId, ClientRpcParams clientRpcParams, RpcDelivery rpcDelivery)
        {
            bufferWriter.Dispose();
            __rpc_exec_stage = __RpcExecStage.Execute;
        }
    }
}
