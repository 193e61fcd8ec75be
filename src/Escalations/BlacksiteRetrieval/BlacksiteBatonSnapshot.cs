/*
 * Carries a baton state (phase, swing, sequence number and start time) over Unity Netcode and
 * compares it by value.
 */
using System;
using Unity.Netcode;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    internal struct BlacksiteBatonSnapshot : INetworkSerializable, IEquatable<BlacksiteBatonSnapshot>
    {
        internal BlacksiteBatonPhase Phase;
        internal byte Swing;
        internal uint Sequence;
        internal double Started;

        /// <summary>
        /// Reads and writes share this method, so the field order here is the wire order on every
        /// peer.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref Phase);
            serializer.SerializeValue(ref Swing);
            serializer.SerializeValue(ref Sequence);
            serializer.SerializeValue(ref Started);
        }

        /// <summary>
        /// Started is compared with exact double equality.
        /// </summary>
        public bool Equals(BlacksiteBatonSnapshot other)
        {
            return Phase == other.Phase && Swing == other.Swing && Sequence == other.Sequence && Started == other.Started;
        }
    }
}
