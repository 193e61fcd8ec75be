/*
 * Holds one soldier's spawn and combat state as a single value that can be sent over the network
 * and compared. Create fills a fresh, configured state. NetworkSerialize reads or writes every
 * field in one fixed order, and Equals compares every field. The tactical role and the reaction
 * are stored as bytes and read back through the two cast properties.
 */
using System;
using Unity.Netcode;
using UnityEngine;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    internal struct BlacksiteSoldierSpawnState : INetworkSerializable, IEquatable<BlacksiteSoldierSpawnState>
    {
        /// <summary>
        /// False in a default-initialized struct and true from Create, so it tells a filled state
        /// from an empty one.
        /// </summary>
        internal bool IsConfigured;
        internal ulong SquadId;
        internal int MemberIndex;
        internal int FormationSlot;
        internal Vector3 FormationOffset;
        internal int AnimationSeed;
        internal NetworkObjectReference MissionReference;
        internal byte TacticalRoleValue;
        internal byte Equipment;
        internal int Health;
        internal bool IsDead;
        internal bool IsConverted;
        internal ulong ConvertedIntoId;
        internal bool IsStunned;
        internal double StunEndServerTime;
        internal byte ReactionValue;
        internal ushort ReactionSequence;
        internal Vector3 StimulusPosition;
        /// <summary>
        /// Create starts this at ulong.MaxValue rather than 0; in Netcode, 0 can be a real client
        /// id.
        /// </summary>
        internal ulong LastAttackerClientId;
        /// <summary>
        /// These casts are unchecked, so a byte with no matching enum member still converts, to an
        /// undeclared enum value.
        /// </summary>
        internal BlacksiteSoldierTacticalRole TacticalRole => (BlacksiteSoldierTacticalRole)TacticalRoleValue;
        internal BlacksiteSoldierReactionKind Reaction => (BlacksiteSoldierReactionKind)ReactionValue;

        /// <summary>
        /// Health below zero is clamped to 0, so -5 becomes 0; there is no upper bound. All status
        /// flags start cleared, the reaction starts as None, and the sequence starts at 0.
        /// </summary>
        internal static BlacksiteSoldierSpawnState Create(
            ulong squadId,
            int memberIndex,
            BlacksiteSoldierTacticalRole tacticalRole,
            int formationSlot,
            Vector3 formationOffset,
            int animationSeed,
            NetworkObjectReference missionReference,
            int health,
            byte equipment = 0)
        {
            return new BlacksiteSoldierSpawnState
            {
                IsConfigured = true,
                SquadId = squadId,
                MemberIndex = memberIndex,
                FormationSlot = formationSlot,
                FormationOffset = formationOffset,
                AnimationSeed = animationSeed,
                MissionReference = missionReference,
                TacticalRoleValue = (byte)tacticalRole,
                Equipment = equipment,
                Health = Mathf.Max(0, health),
                IsDead = false,
                IsConverted = false,
                ConvertedIntoId = 0,
                IsStunned = false,
                StunEndServerTime = 0,
                ReactionValue = (byte)BlacksiteSoldierReactionKind.None,
                ReactionSequence = 0,
                StimulusPosition = Vector3.zero,
                LastAttackerClientId = ulong.MaxValue
            };
        }

        /// <summary>
        /// The field order is the wire format. The same sequence runs for reading and writing, so
        /// adding, removing or reordering a field breaks compatibility between peers built from
        /// different code.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref IsConfigured);
            serializer.SerializeValue(ref SquadId);
            serializer.SerializeValue(ref MemberIndex);
            serializer.SerializeValue(ref FormationSlot);
            serializer.SerializeValue(ref FormationOffset);
            serializer.SerializeValue(ref AnimationSeed);
            serializer.SerializeValue(ref MissionReference);
            // A zero byte is written here and is discarded on read, keeping a fixed slot between
            // MissionReference and the role byte.
            byte reserved = 0;
            serializer.SerializeValue(ref reserved);
            serializer.SerializeValue(ref TacticalRoleValue);
            serializer.SerializeValue(ref Equipment);
            serializer.SerializeValue(ref Health);
            serializer.SerializeValue(ref IsDead);
            serializer.SerializeValue(ref IsConverted);
            serializer.SerializeValue(ref ConvertedIntoId);
            serializer.SerializeValue(ref IsStunned);
            serializer.SerializeValue(ref StunEndServerTime);
            serializer.SerializeValue(ref ReactionValue);
            serializer.SerializeValue(ref ReactionSequence);
            serializer.SerializeValue(ref StimulusPosition);
            serializer.SerializeValue(ref LastAttackerClientId);
        }

        /// <summary>
        /// Vector3.Equals is exact component equality, unlike Vector3 ==, which allows a small
        /// tolerance.
        /// </summary>
        public bool Equals(BlacksiteSoldierSpawnState other) =>
            IsConfigured == other.IsConfigured &&
            SquadId == other.SquadId &&
            MemberIndex == other.MemberIndex &&
            FormationSlot == other.FormationSlot &&
            FormationOffset.Equals(other.FormationOffset) &&
            AnimationSeed == other.AnimationSeed &&
            MissionReference.Equals(other.MissionReference) &&
            TacticalRoleValue == other.TacticalRoleValue &&
            Equipment == other.Equipment &&
            Health == other.Health &&
            IsDead == other.IsDead &&
            IsConverted == other.IsConverted &&
            ConvertedIntoId == other.ConvertedIntoId &&
            IsStunned == other.IsStunned &&
            StunEndServerTime.Equals(other.StunEndServerTime) &&
            ReactionValue == other.ReactionValue &&
            ReactionSequence == other.ReactionSequence &&
            StimulusPosition.Equals(other.StimulusPosition) &&
            LastAttackerClientId == other.LastAttackerClientId;

        public override bool Equals(object obj) => obj is BlacksiteSoldierSpawnState other && Equals(other);

        /// <summary>
        /// Hashes only some of the fields with multiply-by-397 and XOR steps. States that Equals
        /// treats as equal still always get the same hash; states that differ only in unhashed
        /// fields collide, which is allowed.
        /// </summary>
        public override int GetHashCode() =>
            (((((IsConfigured.GetHashCode() * 397 ^ SquadId.GetHashCode()) * 397 ^ MemberIndex) * 397 ^ FormationSlot) * 397 ^
            AnimationSeed) * 397 ^ Health) * 397 ^ ReactionSequence;
    }
}
