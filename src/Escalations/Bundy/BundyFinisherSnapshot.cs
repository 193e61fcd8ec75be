/*
 * Carries the state of one paired finisher between peers: a generation counter, a phase byte,
 * victim and body indices, a mode, a start time and four poses. Active builds a snapshot already
 * in the active phase. NetworkSerialize moves every field through one ordered code path for both
 * writing and reading. Equals and GetHashCode give value equality over the fields.
 */
using System;
using UnityEngine;
using Unity.Netcode;

namespace TelviVia.Escalations.Bundy
{
    /// <summary>
    /// Paired-finisher choreography state shared over the network.
    /// </summary>
    internal struct BundyFinisherSnapshot : INetworkSerializable, IEquatable<BundyFinisherSnapshot>
    {
        /// <summary>
        /// Phase values are plain bytes, so each serializes in a single byte. Active only ever
        /// produces PhaseActive; the other phases must be set on the fields directly.
        /// </summary>
        internal const byte PhaseNone = 0;
        internal const byte PhaseActive = 1;
        internal const byte PhaseKilled = 2;
        internal const byte PhaseReleased = 3;
        internal const byte ModeInteractions = 0;

        internal uint Generation;
        internal byte Phase;
        internal int VictimIndex;
        internal byte BodyIndex;
        internal byte Mode;
        internal double Start;
        internal Vector3 PairedOrigin;
        internal Quaternion VictimLockRotation;
        internal Vector3 AttackerRootPosition;
        internal Quaternion PairedRotation;

        internal static BundyFinisherSnapshot Active(uint generation,
                                                     int victimIndex,
                                                     int bodyIndex,
                                                     double start,
                                                     Vector3 pairedOrigin,
                                                     Quaternion victimLockRotation,
                                                     Vector3 attackerRootPosition,
                                                     Quaternion pairedRotation) =>
            new BundyFinisherSnapshot
            {
                Generation = generation,
                Phase = PhaseActive,
                VictimIndex = victimIndex,
                BodyIndex = (byte)Mathf.Clamp(bodyIndex, 0, 2),
                Mode = ModeInteractions,
                Start = start,
                PairedOrigin = pairedOrigin,
                VictimLockRotation = victimLockRotation,
                AttackerRootPosition = attackerRootPosition,
                PairedRotation = pairedRotation
            };

        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            // The same method both writes and reads, so the order of these calls is the wire
            // layout. Reordering, adding or removing a field breaks exchange with peers that run
            // the old order.
            serializer.SerializeValue(ref Generation);
            serializer.SerializeValue(ref Phase);
            serializer.SerializeValue(ref VictimIndex);
            serializer.SerializeValue(ref BodyIndex);
            serializer.SerializeValue(ref Mode);
            serializer.SerializeValue(ref Start);
            serializer.SerializeValue(ref PairedOrigin);
            serializer.SerializeValue(ref VictimLockRotation);
            serializer.SerializeValue(ref AttackerRootPosition);
            serializer.SerializeValue(ref PairedRotation);
        }

        /// <summary>
        /// Vectors and rotations use Equals, which compares components exactly, unlike Unity's
        /// tolerance-based == operators.
        /// </summary>
        public bool Equals(BundyFinisherSnapshot other) =>
            Generation == other.Generation &&
            Phase == other.Phase &&
            VictimIndex == other.VictimIndex &&
            BodyIndex == other.BodyIndex &&
            Mode == other.Mode &&
            Start.Equals(other.Start) &&
            PairedOrigin.Equals(other.PairedOrigin) &&
            VictimLockRotation.Equals(other.VictimLockRotation) &&
            AttackerRootPosition.Equals(other.AttackerRootPosition) &&
            PairedRotation.Equals(other.PairedRotation);

        public override bool Equals(object obj) => obj is BundyFinisherSnapshot other && Equals(other);

        public override int GetHashCode()
        {
            unchecked
            {
                // Only the scalar fields feed the hash, so equal snapshots still hash alike. The
                // multiply binds before the xor: Generation 1 and Phase 1 give 1*397 ^ 1 = 396.
                // The unchecked block lets the products wrap on overflow instead of throwing.
                var hash = (int)Generation;
                hash = hash * 397 ^ Phase;
                hash = hash * 397 ^ VictimIndex;
                hash = hash * 397 ^ BodyIndex;
                hash = hash * 397 ^ Mode;
                hash = hash * 397 ^ Start.GetHashCode();
                return hash;
            }
        }
    }
}
