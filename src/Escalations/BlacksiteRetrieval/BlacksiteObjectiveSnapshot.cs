/*
 * Holds one objective's networked state as a value that Netcode for GameObjects can serialize and
 * that can be compared field by field, letting callers tell when a snapshot has changed.
 */
using System;
using Unity.Netcode;
using UnityEngine;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    internal struct BlacksiteObjectiveSnapshot : INetworkSerializable, IEquatable<BlacksiteObjectiveSnapshot>
    {
        internal ulong ObjectId;
        internal ulong CarrierId;
        internal BlacksiteObjectiveKind Kind;
        internal BlacksiteObjectivePhase Phase;
        internal int Slot;
        internal Vector3 Position;
        internal Vector3 CargoLocalPosition;
        internal float CargoLocalYaw;
        internal bool Outside;
        internal bool Acquired;
        internal bool ContainerCargo;

        /// <summary>
        /// Fields are written and read in this order, which is not the declaration order: the cargo
        /// local position and yaw come before Position. Both ends must keep the same sequence.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref ObjectId);
            serializer.SerializeValue(ref CarrierId);
            serializer.SerializeValue(ref Kind);
            serializer.SerializeValue(ref Phase);
            serializer.SerializeValue(ref Slot);
            serializer.SerializeValue(ref CargoLocalPosition);
            serializer.SerializeValue(ref CargoLocalYaw);
            serializer.SerializeValue(ref Position);
            serializer.SerializeValue(ref Outside);
            serializer.SerializeValue(ref Acquired);
            serializer.SerializeValue(ref ContainerCargo);
        }

        /// <summary>
        /// Position and CargoLocalPosition use Unity's Vector3 equality, which is approximate,
        /// while CargoLocalYaw is compared exactly as a float.
        /// </summary>
        public bool Equals(BlacksiteObjectiveSnapshot x)
        {
            return ObjectId == x.ObjectId
                && CarrierId == x.CarrierId
                && Kind == x.Kind
                && Phase == x.Phase
                && Slot == x.Slot
                && Position == x.Position
                && Acquired == x.Acquired
                && Outside == x.Outside
                && CargoLocalPosition == x.CargoLocalPosition
                && CargoLocalYaw == x.CargoLocalYaw
                && ContainerCargo == x.ContainerCargo;
        }
    }
}
