// Stands in for Unity Netcode for GameObjects (Unity.Netcode): RPC attributes and their params; an RPC runs in place on the local host.
using System;
using System.Collections.Generic;

namespace Unity.Netcode
{
    public enum RpcDelivery
    {
        Unreliable,
        Reliable,
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ServerRpcAttribute : Attribute
    {
        public bool RequireOwnership = true;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute { }

    public struct ServerRpcReceiveParams
    {
        public ulong SenderClientId;
    }

    public struct ServerRpcParams
    {
        public ServerRpcReceiveParams Receive;
    }

    public struct ClientRpcSendParams
    {
        public IReadOnlyList<ulong> TargetClientIds;
    }

    public struct ClientRpcParams
    {
        public ClientRpcSendParams Send;
    }

    /// The params an RPC handler receives.
    public struct __RpcParams
    {
        public ServerRpcParams Server;
    }
}
