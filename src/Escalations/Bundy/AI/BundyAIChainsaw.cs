/*
 * Chainsaw variant of BundyAIBase, made almost entirely of overrides that feed tuning and
 * behaviour switches to the base class. Many overrides read a BundyPlugin.ModConfig entry each
 * time they are read and fall back to an authored constant when the config or entry is missing.
 * Basic attacks are picked by cycling through a fixed index set chosen by how many living players
 * are nearby. Timing lookups map each attack index to contact, clip-length and recover times.
 * Finisher hooks pass through to chainsaw-specific victim methods on the base class, and
 * animations are started by setting BundyAnimatorParams integers and triggers.
 */
using GameNetcodeStuff;
using UnityEngine;
using TelviVia.Bootstrap;

namespace TelviVia.Escalations.Bundy.AI
{
    public class BundyAIChainsaw : BundyAIBase
    {
        private const int LeftSwingAttackIndex = 0;

        /// <summary>
        /// Attack indices 0 and 1 share the single-swing timings, index 3 uses the double-swing
        /// ones and index 4 the hinge-jam ones. For example, a single swing makes contact 1.17 s
        /// into a 2.333 s clip and recovers at 2.2 s.
        /// </summary>
        private const float ChainsawSingleSwingContactSeconds = 1.17f;

        private const float ChainsawDoubleSwingContactSeconds = 1.47f;

        private const float ChainsawSingleSwingClipSeconds = 2.333f;

        private const float ChainsawDoubleSwingClipSeconds = 3.5f;

        private const float ChainsawSingleSwingRecoverSeconds = 2.2f;

        private const float ChainsawDoubleSwingRecoverSeconds = 3.25f;

        private const float ChainsawHingeJamContactSeconds = 0.5f;

        private const float ChainsawHingeJamClipSeconds = 5.5f;

        /// <summary>
        /// Authored speeds are the fallbacks for the configurable walk, run and sprint speeds. The
        /// run and sprint values also serve as animation clip cadences.
        /// </summary>
        private const float AuthoredChainsawWalkSpeed = 0.98f;

        private const float AuthoredChainsawRunSpeed = 3.6f;

        private const float ChainsawWalkClipCadence = 1.4f;

        private const float AuthoredChainsawSprintSpeed = 7.65f;

        /// <summary>
        /// Fixed yaw offsets returned as the directional locomotion axes for walking and running.
        /// </summary>
        private const float SourcePackWalkLocomotionAxisYawDegrees = -52.38f;

        private const float SourcePackRunLocomotionAxisYawDegrees = -49.25f;

        /// <summary>
        /// Crowd set adds index 3, the double swing, to the single-target set.
        /// </summary>
        private static readonly int[] SingleTargetBasicAttackIndices = { 0, 1, 2 };

        private static readonly int[] CrowdBasicAttackIndices = { 0, 1, 2, 3 };

        /// <summary>
        /// Swing order returned as ChainAttackPattern for chained attacks.
        /// </summary>
        private static readonly int[] ChainAttackSwingPattern = { 0, 1 };

        protected override string VariantName => "Bundy Chainsaw";

        protected override float WalkSpeed => BundyPlugin.ModConfig?.ChainsawWalkSpeed?.Value ?? AuthoredChainsawWalkSpeed;

        protected override float RunSpeed => BundyPlugin.ModConfig?.ChainsawRunSpeed?.Value ?? AuthoredChainsawRunSpeed;

        protected override bool UsesLocomotionSpeedMultiplier => true;

        protected override bool UsesSourcePackNormalLocomotionPlayback => false;

        protected override float LocomotionWalkClipCadence => ChainsawWalkClipCadence;

        /// <summary>
        /// Run clip cadence uses the authored run speed, not the configured RunSpeed, so changing
        /// ChainsawRunSpeed does not change this cadence.
        /// </summary>
        protected override float LocomotionRunClipCadence => AuthoredChainsawRunSpeed;

        protected override float LocomotionSprintClipCadence => AuthoredChainsawSprintSpeed;

        protected override float SprintSpeed => BundyPlugin.ModConfig?.ChainsawSprintSpeed?.Value ?? AuthoredChainsawSprintSpeed;

        protected override bool UsesOverheadSprint => true;

        protected override int BasicAttackDamage => 40;

        protected override int FinisherBodyCount => 3;

        protected override bool UsesPullStart => true;

        protected override bool BasicActionsEnabled => true;

        /// <summary>
        /// Re-evaluated on every read, so finishers switch on and off as the victim pool becomes
        /// ready or not.
        /// </summary>
        protected override bool FinishersEnabled => IsChainsawFinisherVictimPoolReady();

        protected override bool UsesForcedCriticalFinisherGate => true;

        protected override BundyAudioCue BasicAttackDamageAudioCue => BundyAudioCue.PlayerHit;

        protected override float BasicAttackDamageAudioVolume => 1f;

        protected override BundyAudioCue? FinisherDamageAudioCue => BundyAudioCue.ChainsawFinisherDamage;

        /// <summary>
        /// Falls back to the rev cue when the audio catalog has no pull-start clip.
        /// </summary>
        protected override BundyAudioCue? PullStartAudioCue => BundyAudioCatalog.HasAny(BundyAudioCue.ChainsawPullStart)
            ? BundyAudioCue.ChainsawPullStart
            : BundyAudioCue.ChainsawRev;

        /// <summary>
        /// The idle loop plays while the saw is stalled or the idle loop is requested; otherwise
        /// the running loop plays.
        /// </summary>
        protected override BundyAudioCue? MovementLoopAudioCue => IsSawStalled || ShouldUseIdleChainsawLoop
            ? BundyAudioCue.ChainsawIdle
            : BundyAudioCue.ChainsawRunningLoop;

        protected override bool UsesPerceptionAcquireRev => true;

        protected override bool UsesSawStallCycle => BundyPlugin.ModConfig?.ChainsawSawStallCycle?.Value ?? true;

        protected override bool UsesMovementLoopSwingModulation => true;

        protected override bool KeepMovementLoopAudioUntilBasicAttackImpact => true;

        protected override bool UsesFiniteMovementLoopAudioWindow => true;

        protected override bool MovementLoopAudioClipLoops => true;

        protected override bool StartsMovementLoopAudioOnPullStart => true;

        protected override bool RequiresActiveMovementLoopAudioForAttacks => true;

        protected override float MovementLoopAudioWindowFallbackSeconds => 45f;

        protected override float PostBasicAttackWalkSeconds => 3f;

        protected override bool UsesManualTargetFacing => true;

        protected override bool ManualPursuitControlsAgentRotation => true;

        protected override bool ManualPursuitFacingWhileMoving => false;

        protected override float ManualPursuitFacingDistance => 4f;

        protected override float ManualPursuitTurnSpeedDegrees => 320f;

        protected override float ManualActionTurnSpeedDegrees => 540f;

        protected override float AgentAngularSpeedDegrees => 420f;

        protected override float AgentAcceleration => 24f;

        protected override bool TurnClipsEnabled => true;

        protected override bool TurnClipsCanInterruptMovement => true;

        protected override float TurnClipMaxDistance => 12f;

        protected override float VisualYawCorrectionDegrees => BundyPlugin.ModConfig?.ChainsawVisualYawCorrection?.Value ?? 0f;

        /// <summary>
        /// Chained fallback: with no run-specific entry, the walk yaw correction applies, which in
        /// turn defaults to 0.
        /// </summary>
        protected override float RunVisualYawCorrectionDegrees => BundyPlugin.ModConfig?.ChainsawRunVisualYawCorrection?.Value ?? VisualYawCorrectionDegrees;

        protected override float RunVisualRollCorrectionDegrees => BundyPlugin.ModConfig?.ChainsawRunVisualRollCorrection?.Value ?? 0f;

        protected override bool UsesDirectionalLocomotion => true;

        protected override float DirectionalLocomotionAxisYawDegrees => SourcePackWalkLocomotionAxisYawDegrees;

        protected override float DirectionalRunLocomotionAxisYawDegrees => SourcePackRunLocomotionAxisYawDegrees;

        protected override bool UsesObservedVelocityIdleDemotion => BundyPlugin.ModConfig?.ChainsawVelocityGatedIdleDemotion?.Value ?? true;

        protected override bool LockDirectionalLocomotionToForward => BundyPlugin.ModConfig?.ChainsawLockLocomotionDirection?.Value ?? true;

        protected override bool UsesCombatManeuvers => true;

        protected override bool StaggersEnabled => true;

        protected override bool TauntsEnabled => true;

        protected override bool UsesAttackLunge => true;

        protected override float AttackLungeSpeed => BundyPlugin.ModConfig?.ChainsawLungeSpeed?.Value ?? 11f;

        protected override float LocomotionSpeedMultiplierMax => 3.5f;

        protected override bool RequiresPhysicalBasicAttackContact => true;

        protected override float BasicAttackContactForwardOffset => 1.2f;

        protected override float BasicAttackContactVerticalOffset => 1.05f;

        protected override float AttackActiveLeadSeconds => 0.16f;

        protected override float AttackActiveTrailSeconds => 0.22f;

        protected override float BasicAttackVisualExitBlendSeconds => BundyPlugin.ModConfig?.ChainsawAttackVisualExitBlendSeconds?.Value ?? 0.04f;

        protected override float LungeCommitFacingTurnSpeedDegrees
        {
            // A configured value of 0 or less means no turn-rate cap (PositiveInfinity). For
            // example, 0 gives infinity and 200 gives 200 degrees.
            get
            {
                float maxSpeed = BundyPlugin.ModConfig?.ChainsawLungeFacingMaxSpeed?.Value ?? 0f;
                return maxSpeed > 0f ? maxSpeed : float.PositiveInfinity;
            }
        }

        protected override float BasicAttackContactRadius => 0.6f;

        protected override float AttackLungeBladeStandoff
        {
            // A non-positive configured standoff defers to the base class value.
            get
            {
                float standoff = BundyPlugin.ModConfig?.ChainsawLungeBladeStandoff?.Value ?? 0f;
                return standoff > 0f ? standoff : base.AttackLungeBladeStandoff;
            }
        }

        protected override float AttackLungeCommitFraction => BundyPlugin.ModConfig?.ChainsawLungeCommitFraction?.Value ?? 0.85f;

        protected override float AttackLungeWindupHoldSeconds => BundyPlugin.ModConfig?.ChainsawLungeWindupHoldSeconds?.Value ?? 0.3f;

        protected override float BasicAttackContactLatchSeconds => 0.55f;

        protected override int[] ChainAttackPattern => ChainAttackSwingPattern;

        protected override float ChainAttackChance => 0.3f;

        protected override float ChainAttackHandoffClipFraction => BundyPlugin.ModConfig?.ChainsawChainAttackHandoffFraction?.Value ?? 0.7f;

        protected override float ChainAttackEntryOffsetClipFraction => BundyPlugin.ModConfig?.ChainsawChainAttackEntryOffsetFraction?.Value ?? 0.15f;

        protected override float ChainAttackCrossFadeSeconds => BundyPlugin.ModConfig?.ChainsawChainAttackBlendSeconds?.Value ?? 0.3f;

        protected override int SpinLoopAttackIndex => 2;

        protected override float SpinLoopChance => 0.25f;

        protected override void PlayStaggerAnimation(int staggerType)
        {
            PlayStagger(staggerType);
        }

        /// <summary>
        /// Runs only when beyond the lunge stop distance plus 0.5. With a stop distance of 2, it
        /// runs at 2.6 and walks at 2.4.
        /// </summary>
        protected override bool ShouldRunAtDistance(PlayerControllerB target, float distance)
        {
            return distance > AttackLungeStopDistance + 0.5f;
        }

        /// <summary>
        /// Two or more nearby living players switch to the crowd set, which adds index 3.
        /// </summary>
        protected override int SelectBasicAttackIndex(int nearbyLivingPlayerCount, int lastAttackIndex)
        {
            int[] attackSet = nearbyLivingPlayerCount >= 2 ? CrowdBasicAttackIndices : SingleTargetBasicAttackIndices;
            return SelectFromAttackSet(attackSet, lastAttackIndex);
        }

        /// <summary>
        /// Returns the entry after lastAttackIndex, wrapping around, so attacks rotate. With
        /// {0,1,2} and last 2, i is 2 and (2+1)%3 is 0, giving 0. A negative last index, or one not
        /// in the set (3 after a crowd attack, checked against the single-target set), returns the
        /// first entry. A null or empty set returns 0.
        /// </summary>
        private static int SelectFromAttackSet(int[] attackIndices, int lastAttackIndex)
        {
            if (attackIndices == null || attackIndices.Length == 0)
            {
                return 0;
            }
            if (lastAttackIndex < 0)
            {
                return attackIndices[0];
            }
            for (int i = 0; i < attackIndices.Length; i++)
            {
                if (attackIndices[i] == lastAttackIndex)
                {
                    return attackIndices[(i + 1) % attackIndices.Length];
                }
            }
            return attackIndices[0];
        }

        /// <summary>
        /// Start range is at least baseRange + 0.2 and otherwise the configured value (default 5).
        /// For example, baseRange 2.25 gives max(2.45, 5) = 5, while baseRange 6 gives 6.2.
        /// </summary>
        protected override float GetBasicAttackStartRange(float baseRange)
        {
            float configuredRange = BundyPlugin.ModConfig?.ChainsawAttackStartRange?.Value ?? 5f;
            return Mathf.Max(baseRange + 0.2f, configuredRange);
        }

        /// <summary>
        /// Index 2 has its own 1.55 s contact time; indices outside 0..4 use the base class delay.
        /// </summary>
        protected override float GetBasicAttackImpactDelay(int attackIndex)
        {
            switch (attackIndex)
            {
                case 0:
                case 1:
                    return ChainsawSingleSwingContactSeconds;
                case 2:
                    return 1.55f;
                case 3:
                    return ChainsawDoubleSwingContactSeconds;
                case 4:
                    return ChainsawHingeJamContactSeconds;
                default:
                    return base.GetBasicAttackImpactDelay(attackIndex);
            }
        }

        /// <summary>
        /// Clip lengths per index. Index 2 runs 3.1 s and the hinge jam 5.5 s; other indices use
        /// the base length.
        /// </summary>
        protected override float GetBasicAttackClipLengthSeconds(int attackIndex)
        {
            switch (attackIndex)
            {
                case 0:
                case 1:
                    return ChainsawSingleSwingClipSeconds;
                case 2:
                    return 3.1f;
                case 3:
                    return ChainsawDoubleSwingClipSeconds;
                case 4:
                    return ChainsawHingeJamClipSeconds;
                default:
                    return base.GetBasicAttackClipLengthSeconds(attackIndex);
            }
        }

        /// <summary>
        /// Recover times fall inside each clip: index 2 recovers at 2.9 s of 3.1 s and index 4 at
        /// 4.675 s of 5.5 s. Unknown indices use the base delay.
        /// </summary>
        protected override float GetBasicAttackRecoverDelay(int attackIndex)
        {
            switch (attackIndex)
            {
                case 0:
                case 1:
                    return ChainsawSingleSwingRecoverSeconds;
                case 2:
                    return 2.9f;
                case 3:
                    return ChainsawDoubleSwingRecoverSeconds;
                case 4:
                    return 4.675f;
                default:
                    return base.GetBasicAttackRecoverDelay(attackIndex);
            }
        }

        /// <summary>
        /// Only bodyIndex reaches the animator; entryIndex plays no part in this variant.
        /// </summary>
        protected override void PlayFinisherAnimation(int entryIndex, int bodyIndex)
        {
            PlayFinisher(bodyIndex);
        }

        protected override void PlayPullStartAnimation()
        {
            PlayPullStart();
        }

        protected override bool IsPairedFinisherVictimReady(PlayerControllerB victim, int entryIndex, int bodyIndex)
        {
            return IsChainsawFinisherVictimReady(bodyIndex);
        }

        /// <summary>
        /// Takes the base choice, replaces it with an available body index, then with one whose
        /// space is clear, in that order.
        /// </summary>
        protected override int SelectFinisherBodyIndex(int lastBodyIndex)
        {
            int availableBodyIndex = SelectAvailableChainsawFinisherBodyIndex(base.SelectFinisherBodyIndex(lastBodyIndex));
            return SelectClearChainsawFinisherBodyIndex(availableBodyIndex);
        }

        protected override bool TryBeginPairedFinisher(PlayerControllerB victim, int entryIndex, int bodyIndex)
        {
            return BeginChainsawFinisherVictim(victim, bodyIndex);
        }

        protected override void ReleasePairedFinisher(PlayerControllerB victim, int entryIndex, int bodyIndex, string reason)
        {
            ReleaseChainsawFinisherVictim(victim, bodyIndex, reason);
        }

        /// <summary>
        /// Checks against the stored _activeFinisherBodyIndex, since this hook receives no body
        /// index.
        /// </summary>
        protected override bool IsPairedFinisherVictimActive(PlayerControllerB victim)
        {
            return IsChainsawFinisherVictimActive(victim, _activeFinisherBodyIndex);
        }

        /// <summary>
        /// FinisherBody is passed with bodyIndex alongside the DoFinisher trigger, so the finisher
        /// animation has the body selection when the trigger is set.
        /// </summary>
        private void PlayFinisher(int bodyIndex)
        {
            SetAnimatorIntegerThenTrigger(BundyAnimatorParams.FinisherBody, bodyIndex, BundyAnimatorParams.DoFinisher);
        }

        private void PlayPullStart()
        {
            SetAnimatorTriggerOnly(BundyAnimatorParams.PullStart);
        }

        /// <summary>
        /// Stagger type is passed with the DoStagger trigger in the same integer-then-trigger call
        /// used for finishers.
        /// </summary>
        protected void PlayStagger(int staggerType)
        {
            SetAnimatorIntegerThenTrigger(BundyAnimatorParams.StaggerType, staggerType, BundyAnimatorParams.DoStagger);
        }
    }
}
