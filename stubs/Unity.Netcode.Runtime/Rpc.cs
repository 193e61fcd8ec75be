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
    public abstract class RpcAttribute : Attribute
    {
        public RpcDelivery Delivery = RpcDelivery.Reliable;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ServerRpcAttribute : RpcAttribute
    {
        public bool RequireOwnership = true;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : RpcAttribute { }

    public struct ServerRpcSendParams { }

    public struct ServerRpcReceiveParams
    {
        public ulong SenderClientId;
    }

    public struct ServerRpcParams
    {
        public ServerRpcSendParams Send;
        public ServerRpcReceiveParams Receive;
    }

    public struct ClientRpcSendParams
    {
        public IReadOnlyList<ulong> TargetClientIds;
    }

    public struct ClientRpcReceiveParams { }

    public struct ClientRpcParams
    {
        public ClientRpcSendParams Send;
        public ClientRpcReceiveParams Receive;
    }

    public struct __RpcParams
    {
        public ServerRpcParams Server;
        public ClientRpcParams Client;
    }
}
