using System;
using Unity.Netcode;
using UnityEngine;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    /// <summary>
    /// One seated passenger as synced by the ship: the passenger's network object id and its seat
    /// in ship-local space.
    /// </summary>
    internal struct BlacksitePassengerSeat : INetworkSerializable, IEquatable<BlacksitePassengerSeat>
    {
        internal ulong ObjectId;
        internal Vector3 LocalSeat;

        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            // Field order is the wire format; both sides must serialise in the same order.
            serializer.SerializeValue(ref ObjectId);
            serializer.SerializeValue(ref LocalSeat);
        }

        public bool Equals(BlacksitePassengerSeat other)
        {
            return ObjectId == other.ObjectId && LocalSeat == other.LocalSeat;
        }
    }
}
