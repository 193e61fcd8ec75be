/*
 * Nested enums and small structs shared by the partial BundyAIBase class describe its combat
 * behaviours, action and attack phases, pursuit and reachability results, knockdown and
 * stuck-recovery stages, perception states and audio profiles. CachedConfigSnapshot.Read turns a
 * possibly null BundyConfig into one snapshot of tuning values. It puts in a literal default for
 * any missing entry and clamps several values into fixed ranges.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using DunGen;
using DunGen.Graph;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using TelviVia.Bootstrap;

namespace TelviVia.Escalations.Bundy.AI
{
    public abstract partial class BundyAIBase : EnemyAI
    {
        private enum CombatBehavior
        {
            DirectChase,
            Intercept,
            CircleLeft,
            CircleRight,
            Backstep,
            Reorient
        }

        private enum ActionKind
        {
            None,
            Attack,
            Finisher,
            PullStart,
            Stagger,
            Emote,
            DoorSaw
        }

        private enum AttackPhase
        {
            None,
            Windup,
            Active,
            Recovery
        }

        /// <summary>
        /// Byte-backed, so a contact source fits in one byte wherever it is stored or sent.
        /// </summary>
        private enum SawContactSource : byte
        {
            None,
            WallImpact,
            Flesh,
            Sweep,
            External
        }

        private partial struct CachedConfigSnapshot
        {
            /// <summary>
            /// Each value uses ?. and ?? so a null config or a null entry falls back to the literal
            /// default. Several values are also forced into range: StaggerBarMax configured as 0
            /// becomes 1 through Mathf.Max, so the bar is never zero. ContactMaxDistance 80 clamps
            /// to 60 and 5 clamps to 12. NearFieldMaxDistance is held to 4..12, VoiceMaxDistance to
            /// 20..60, BladeProximityNearGain to 0..1.5 and MovementLoopAudioVolume to 0..1.
            /// </summary>
            internal static CachedConfigSnapshot Read(BundyConfig config)
            {
                bool rangeExtensionEnabled = config?.BundyAudioRangeExtension?.Value ?? true;
                return new CachedConfigSnapshot
                {
                    RunThreshold = config?.RunThreshold?.Value ?? 5f,
                    FarSprintEnabled = config?.FarSprintEnabled?.Value ?? true,
                    StopDistance = config?.StopDistance?.Value ?? 1.75f,
                    BasicAttackRange = config?.BasicAttackRange?.Value ?? 2.25f,
                    StaggerBarMax = Mathf.Max(1f, config?.StaggerBarMax?.Value ?? 100f),
                    StaggerBarRegenDelaySeconds = config?.StaggerBarRegenDelaySeconds?.Value ?? 4f,
                    StaggerBarRegenPerSecond = config?.StaggerBarRegenPerSecond?.Value ?? 5f,
                    StaggerMovementLockEnabled = config?.StaggerMovementLock?.Value ?? true,
                    ContactSwellOverridesSpeechDuck = config?.ChainsawContactOverridesSpeechDuck?.Value ?? true,
                    BladeProximityModulationEnabled = config?.ChainsawBladeProximityModulation?.Value ?? true,
                    BladeProximityNearGain = Mathf.Clamp(config?.ChainsawBladeProximityNearGain?.Value ?? 0.45f, 0f, 1.5f),
                    MovementLoopAudioVolume = Mathf.Clamp01(config?.ChainsawLoopBaseVolume?.Value ?? 0.65f),
                    DistanceAirAbsorptionEnabled = config?.BundyDistanceAirAbsorption?.Value ?? true,
                    RangeExtensionEnabled = rangeExtensionEnabled,
                    ContactMaxDistance = Mathf.Clamp(
                        config?.ChainsawContactMaxDistance?.Value ?? 30f,
                        12f,
                        60f),
                    NearFieldMaxDistance = Mathf.Clamp(
                        config?.ChainsawNearFieldMaxDistance?.Value ?? 7f,
                        4f,
                        12f),
                    VoiceMaxDistance = Mathf.Clamp(
                        config?.BundyVoiceMaxDistance?.Value ?? 40f,
                        20f,
                        60f)
                };
            }
        }

        protected enum SprintPhase
        {
            None,
            Running,
            WindingDown
        }

        protected enum ComboAttackKind
        {
            None,
            Chain,
            SpinLoop
        }

        /// <summary>
        /// None is declared last, so default(PursuitMode) is NonTargetInterrupt, not None; an unset
        /// field of this type does not mean "no pursuit".
        /// </summary>
        private enum PursuitMode
        {
            NonTargetInterrupt,
            PrimaryStalk,
            None
        }

        /// <summary>
        /// The first member, Resolved, is the default value of an unassigned status.
        /// </summary>
        private enum PursuitReachabilityStatus
        {
            Resolved,
            PendingWithContinuation,
            Pending,
            Blocked
        }

        /// <summary>
        /// An unassigned value of this type reads as Destination, the first member.
        /// </summary>
        private enum PursuitResolutionKind
        {
            Destination,
            HoldThreshold,
            HoldSmartPending,
            HoldFallbackPending,
            Blocked
        }

        private enum PursuitFallbackSearchStage
        {
            None,
            TargetApproach,
            DesiredApproach,
            AiNodes
        }

        /// <summary>
        /// Plain data holder for one cached nav-point lookup. A default-constructed entry has Valid
        /// and Succeeded false, a null Mode and zero vectors.
        /// </summary>
        private struct ReachableNavPointCacheEntry
        {
            public string Mode;
            public Vector3 Origin;
            public Vector3 Center;
            public Vector3 Result;
            public bool Valid;
            public bool Succeeded;
            public float Until;
        }

        /// <summary>
        /// The values are powers of two, so suppressions combine bitwise: PairedAction |
        /// SprintArrivalAttack is 3, and None (0) means no suppression.
        /// </summary>
        [Flags]
        private enum ReactionSuppression
        {
            None = 0,
            PairedAction = 1,
            SprintArrivalAttack = 2
        }

        private enum KnockdownPhase
        {
            None,
            Fall,
            Down,
            GetUp
        }

        /// <summary>
        /// Resolved is the default for an unassigned search status.
        /// </summary>
        private enum ReachableNavPointSearchStatus
        {
            Resolved,
            Failed,
            Pending
        }

        /// <summary>
        /// An unassigned contact quality reads as Live, the first member.
        /// </summary>
        private enum StrangerContactQuality
        {
            Live,
            Inferred
        }

        private enum StrangerPerceptionState
        {
            None,
            Hunt,
            Track,
            Search,
            Ping
        }

        /// <summary>
        /// An unassigned outcome reads as Pending, the first member.
        /// </summary>
        private enum StuckRecoverySearchOutcome
        {
            Pending,
            Rerouted,
            Warped,
            Exhausted
        }

        private enum StuckRecoverySearchStage
        {
            None,
            RouteNodes,
            RecoveryNodes
        }

        private enum BundyAudioProfile
        {
            Voice,
            Saw,
            SawNear,
            SawContact
        }
    }
}
