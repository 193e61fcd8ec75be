/*
 * Pairs a captor id with a hold stage as a value that Unity Netcode can serialize and compare
 * field by field.
 */
using System;
using Unity.Netcode;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    internal struct BlacksitePredatorHold : INetworkSerializable, IEquatable<BlacksitePredatorHold>
    {
        internal ulong CaptorId;
        internal BlacksitePredatorHoldStage Stage;

        internal BlacksitePredatorHold(ulong captorId, BlacksitePredatorHoldStage stage)
        {
            CaptorId = captorId;
            Stage = stage;
        }

        /// <summary>
        /// Reads and writes share this method, so CaptorId stays first and Stage second on every
        /// peer.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref CaptorId);
            serializer.SerializeValue(ref Stage);
        }

        /// <summary>
        /// Equal only when both the id and the stage match.
        /// </summary>
        public bool Equals(BlacksitePredatorHold other)
        {
            return CaptorId == other.CaptorId && Stage == other.Stage;
        }
    }
}
