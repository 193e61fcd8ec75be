/*
 * Pure decision rules for Blacksite soldier combat. A lifetime tracker turns per-update liveness
 * flags into tick, preserve or one-shot reset actions. The policy class holds tuning constants and
 * predicates for firing, repositioning, target stickiness, baton swings and cover scoring, and
 * contact-velocity arithmetic predicts range. A mapping turns moon contracts into retrieval modes.
 * No method reads the game world: callers pass in distances, angles, flags and clock values and
 * get back decisions, while the swing checks defer to BlacksiteEngagementGeometry and
 * BlacksiteBatonPolicy for profile reach bands and swing timing.
 */
using System;

namespace TelviVia.Escalations.BlacksiteRetrieval;

/// <summary>
/// Pure rules for engagement behaviour.
/// </summary>
internal sealed class BlacksiteCombatLifetime
{
    private bool _active;

    /// <summary>
    /// Runs once per update. Off the server it leaves state alone and answers Preserve. While the
    /// mission or any soldier is alive it arms the tracker and answers Tick. Once both are gone it
    /// answers Reset once, for the first update that sees the drop, then Preserve until something
    /// is alive again. Example: Tick, Tick, then (true,false,false) gives Reset, and a further
    /// (true,false,false) gives Preserve.
    /// </summary>
    internal BlacksiteCombatLifetimeAction Advance(bool server, bool missionAlive, bool soldiersAlive)
    {
        if (!server)
        {
            return BlacksiteCombatLifetimeAction.Preserve;
        }

        if (missionAlive || soldiersAlive)
        {
            _active = true;
            return BlacksiteCombatLifetimeAction.Tick;
        }

        if (!_active)
        {
            return BlacksiteCombatLifetimeAction.Preserve;
        }

        _active = false;
        return BlacksiteCombatLifetimeAction.Reset;
    }

    /// <summary>
    /// Disarms without producing a Reset, so a following update with nothing alive answers
    /// Preserve.
    /// </summary>
    internal void Clear()
    {
        _active = false;
    }
}

internal static class BlacksiteCombatPolicy
{
    internal const float CrouchEnterSpeedThreshold = 1.2f;
    internal const float CrouchExitSpeedThreshold = 2.0f;
    internal const float CrouchMinimumHoldSeconds = 4.5f;
    internal const float CrouchFastMoveExitDelaySeconds = 0.80f;
    internal const float CrouchReentryCooldownSeconds = 2.0f;
    internal const float CombatHitPoseInterval = 2.5f;
    internal const float BlockedLaneGraceSeconds = 0.70f;
    internal const float BodyAimToleranceDegrees = 18f;
    internal const float RifleAimToleranceDegrees = 10f;
    internal const float MovingShotSpeedThreshold = 0.50f;
    internal const float MovingAimToleranceBonusDegrees = 6f;
    internal const float MaximumEngagementDistance = 11f;
    internal const float NavigatorGoalHysteresisMetres = 1.0f;
    internal const float ThreatRadius = 12f;
    internal const float RescueRadius = 12f;
    internal const float MonsterAlertOrderRadius = 18f;
    internal const float MonsterAlertOrderSeconds = 6f;
    internal const float DamageCombatLockSeconds = 3f;
    internal const float MonsterAlertOrderCooldownSeconds = 1f;
    internal const float WithdrawalContactClearRange = 12f;
    internal const int MagazineCapacity = 18;
    internal const int RifleDamagePerRound = 2;
    internal const int SoldierHealth = 20;
    internal const int CaptureKillRawDamage = 1000;
    internal const float CaptureKillGraceSeconds = 0.65f;
    internal const float ConsumingCaptureKillGraceSeconds = 4.7f;
    internal const float MonsterCaptureRearmSeconds = 5f;
    internal const int NoEffectRounds = 18;
    internal const float StrafeIntervalSeconds = 1.2f;
    internal const float RepositionStopDistance = 0.2f;
    internal const float RepositionArrivalRadius = 0.80f;
    internal const float FiringWalkSpeed = 1.4f;
    internal const float EntranceHandoffHeight = 2.5f;

    // Close-quarters baton geometry.
    internal const float BatonReachMargin = 0.1f;
    internal const float BatonAttackMinRange = 1.14f;
    internal const float BatonAttackRange = 2.04f;
    internal const float CarrierHoldReach = 2.3899999f;
    internal const float BatonAttackVerticalRange = 1.7f;
    internal const float BatonFacingDegrees = 35f;
    internal const float BatonBodySeparation = 0.95f;
    internal const float BatonStandOff = 1.59f;
    internal const float BatonApproachStop = 0.15f;
    internal const float BatonSettleSlack = 0.2f;
    internal const float BatonLaneSpacingDegrees = 60f;
    internal const float BatonLowContactHeight = 0.7f;
    internal const float BatonOverheadContactHeight = 1f;

    private const float ReachTolerance = 0.0005f;

    internal const float SwingAbortLeadSeconds = 0.10f;
    internal const float SwingAbortMargin = 0.10f;
    internal const float RifleCoverRadius = 6f;
    internal const float RifleCoverRingStep = 3f;
    internal const int CoverRingSlots = 12;

    // A sticky soldier-contact target changes only when a new threat outranks its bonus and margin.
    internal const int TargetSwapMargin = 80;

    /// <summary>
    /// Computed at type load from the lane chord: LaneSeparation(60) = 2 × 1.59 × sin 30° = 1.59 m,
    /// so it tracks BatonStandOff and BatonLaneSpacingDegrees.
    /// </summary>
    internal static readonly float MonsterAlertOrderSwapMargin = LaneSeparation(BatonLaneSpacingDegrees);

    internal const float MonsterPriorityRange = 6f;
    /// <summary>
    /// With TargetSwapMargin 80, an immediate attacker (420) displaces a near monster (340) because
    /// 420 is not below 340 + 80, and near (340) displaces far (190). Far never displaces near
    /// while the sticky deadline runs.
    /// </summary>
    internal const int ImmediateAttackerPriority = 420;
    internal const int MonsterNearPriority = 340;
    internal const int MonsterFarPriority = 190;

    internal const int LineOfSightLayer = 18;
    internal const int ScanNodeLayer = 22;

    internal const float CoverBodyOccludedBonus = 2.5f;
    internal const float CoverPeekClearBonus = 3.5f;
    internal const float CoverPeekBlockedPenalty = 4.0f;
    internal const float CoverPeekOffset = 0.72f;
    internal const float CoverBodySampleHeight = 1.25f;

    internal const float MonsterReactionRange = 30f;
    internal const float MonsterReactionConeDegrees = 100f;
    internal const float JesterBlockedGoalConeDegrees = 60f;

    /// <summary>
    /// Collapses fine-grained fire readiness into the coarser engagement outcome; any readiness
    /// value not listed falls to NotArmed.
    /// </summary>
    internal static BlacksiteEngagementOutcome Outcome(BlacksiteFireReadiness readiness) => readiness switch
    {
        BlacksiteFireReadiness.Ready or BlacksiteFireReadiness.Firing or BlacksiteFireReadiness.GrenadeCommitted => BlacksiteEngagementOutcome.Firing,
        BlacksiteFireReadiness.Acquiring or BlacksiteFireReadiness.Settling or BlacksiteFireReadiness.Turning => BlacksiteEngagementOutcome.Aiming,
        BlacksiteFireReadiness.Repositioning => BlacksiteEngagementOutcome.Closing,
        BlacksiteFireReadiness.HoldingLane or BlacksiteFireReadiness.Reloading or BlacksiteFireReadiness.Recovering => BlacksiteEngagementOutcome.Holding,
        BlacksiteFireReadiness.LostSight or BlacksiteFireReadiness.FriendlyLane or BlacksiteFireReadiness.SuppressionStale => BlacksiteEngagementOutcome.NoLine,
        BlacksiteFireReadiness.OutOfRange or BlacksiteFireReadiness.ApproachBlocked => BlacksiteEngagementOutcome.OutOfBand,
        BlacksiteFireReadiness.NoTarget or BlacksiteFireReadiness.Ineligible => BlacksiteEngagementOutcome.NoContact,
        _ => BlacksiteEngagementOutcome.NotArmed
    };

    internal static bool AllowHitPose(bool hardStun, bool engaged, float now, float lastPoseAt)
    {
        // A hard stun or being out of engagement permits the hit pose outright; while engaged it
        // is throttled to one per CombatHitPoseInterval, e.g. a pose at 10.0 allows the next at
        // 12.5 or later.
        return hardStun || !engaged || (now - lastPoseAt) >= CombatHitPoseInterval;
    }

    internal static bool IsMovingShot(float planarSpeed)
    {
        // NaN speed counts as stationary, and the threshold is strict, so exactly 0.5 is not a
        // moving shot.
        return !float.IsNaN(planarSpeed) && planarSpeed > MovingShotSpeedThreshold;
    }

    internal static bool RescueTakesPriority(float allyDistance, float radius = RescueRadius)
    {
        // Both ends are inclusive; any negative or NaN distance answers false whatever the radius.
        return allyDistance >= 0f && allyDistance <= radius;
    }

    internal static bool MonsterAlertOrderReplaces(float heldRange, float rivalRange)
    {
        // The rival must be closer by at least MonsterAlertOrderSwapMargin (about 1.59 m): a held
        // range of 10 m is replaced by a rival at 8.41 m or nearer, but not by one at 9 m.
        return rivalRange <= heldRange - MonsterAlertOrderSwapMargin;
    }

    internal static bool MonsterAlertOrders(float contactToReporter, float contactToMember)
    {
        // The contact must be within RescueRadius (12) of the reporting soldier and within the
        // wider MonsterAlertOrderRadius (18) of the member being ordered; both bounds are
        // inclusive.
        return contactToReporter <= RescueRadius && contactToMember <= MonsterAlertOrderRadius;
    }

    internal static bool MonsterAlertOrderYields(BlacksiteFireReadiness readiness, bool arrivedAtApproach)
    {
        // An alert order gives way once Outcome reports the member as holding (lane, reload,
        // recovery) or out of band (out of range, approach blocked), or once it has reached its
        // approach point.
        BlacksiteEngagementOutcome outcome = Outcome(readiness);
        return outcome is BlacksiteEngagementOutcome.Holding or BlacksiteEngagementOutcome.OutOfBand
               || arrivedAtApproach;
    }

    internal static BlacksiteNoContactAction NoContactAction(
        bool memoryAlive,
        bool committedAction,
        bool repositioning,
        bool reloading,
        bool recovering,
        bool defensiveOnly,
        bool inOwnSight)
    {
        // Checks run in priority order. A committed action is finished first, then an active
        // reposition continues. With no live memory and no reload or recovery the soldier resumes
        // duty. It searches only with live memory, no reload or recovery, not defensive-only and
        // not in its own sight; every other case holds. Example: memory alive but reloading gives
        // Hold.
        if (committedAction)
        {
            return BlacksiteNoContactAction.FinishAction;
        }
        if (repositioning)
        {
            return BlacksiteNoContactAction.ContinueReposition;
        }
        if (!memoryAlive && !reloading && !recovering)
        {
            return BlacksiteNoContactAction.ResumeDuty;
        }
        return memoryAlive && !reloading && !recovering && !defensiveOnly && !inOwnSight
            ? BlacksiteNoContactAction.Search
            : BlacksiteNoContactAction.Hold;
    }

    /// <summary>
    /// Consuming captures get 4.7 s of kill grace, other captures 0.65 s.
    /// </summary>
    internal static float CaptureKillGraceSecondsFor(bool consuming) =>
        consuming ? ConsumingCaptureKillGraceSeconds : CaptureKillGraceSeconds;

    // Repositioning priority: near/far, then lost sight, blocked lane, no-effect streak, strafe.
    internal static BlacksiteRepositionReason RepositionReason(
        float distance,
        bool visible,
        float blockedLaneSeconds,
        int roundsWithoutEffect = 0,
        bool strafeDue = false)
    {
        // Range checks come first: below 3.5 (CoverPeekClearBonus's value) is TooClose and above
        // 14 is OutOfRange. Both are tested before visibility, so an unseen contact at 20 m
        // reports OutOfRange rather than LostSight.
        if (distance < CoverPeekClearBonus)
        {
            return BlacksiteRepositionReason.TooClose;
        }
        if (distance > 14f)
        {
            return BlacksiteRepositionReason.OutOfRange;
        }
        if (!visible)
        {
            return BlacksiteRepositionReason.LostSight;
        }
        // A lane blocked for 0.7 s or more outranks the no-effect streak. Eighteen or more rounds
        // without effect outrank a due strafe, and with nothing pending the answer is None.
        if (blockedLaneSeconds >= BlockedLaneGraceSeconds)
        {
            return BlacksiteRepositionReason.BlockedLane;
        }
        if (roundsWithoutEffect >= NoEffectRounds)
        {
            return BlacksiteRepositionReason.NoEffect;
        }
        return strafeDue ? BlacksiteRepositionReason.Strafe : BlacksiteRepositionReason.None;
    }

    // The acceptance gate, evaluated fresh at the release moment.
    internal static bool CanReleaseShot(
        bool eligible,
        bool lineClear,
        bool friendlyBlocked,
        float bodyAngle,
        float rifleAngle,
        bool moving = false)
    {
        // Moving widens both cones by the same 6°: body 18° becomes 24° and rifle 10° becomes 16°.
        // NaN angles fail, and absolute values make left and right errors count alike.
        float tolerance = moving ? MovingAimToleranceBonusDegrees : 0f;
        return eligible && lineClear && !friendlyBlocked
            && !float.IsNaN(bodyAngle) && !float.IsNaN(rifleAngle)
            && Math.Abs(bodyAngle) <= BodyAimToleranceDegrees + tolerance
            && Math.Abs(rifleAngle) <= RifleAimToleranceDegrees + tolerance;
    }

    // The first round may follow its native shot event briefly because that event leads release.
    // Every later round remains the timer's responsibility; no animation event may double-fire it.
    internal static bool CanReleaseScheduledShot(float now, float due, bool firstRound, bool animationEvent)
    {
        if (!animationEvent)
        {
            // Timer path: the first round waits 0.12 s past its due time, and later rounds release
            // at due.
            return now >= due + (firstRound ? 0.12f : 0f);
        }

        // Event path: only the first round can release, from 0.025 s before due; an animation
        // event for any later round answers false.
        return firstRound && now >= due - 0.025f;
    }

    internal static bool CanBeginEntrance(float horizontalDistance, float verticalDistance)
    {
        // Horizontal reach is 3 m inclusive, and the vertical gap counts in either direction up to
        // EntranceHandoffHeight (2.5 m).
        return horizontalDistance <= 3f && Math.Abs(verticalDistance) <= EntranceHandoffHeight;
    }

    internal static float BatonSettledRange(float standOff, float stop)
    {
        // With the defaults, 1.59 + 0.15 + 0.2 = 1.94 m.
        return standOff + stop + BatonSettleSlack;
    }

    internal static bool BatonSettlesInsideGate(float standOff, float stop)
    {
        // With BatonStandOff 1.59 and BatonApproachStop 0.15: 1.59 ≥ 0.95 and ≥ 1.2395, 1.59 −
        // 0.35 = 1.24 ≥ 1.2395, and the settled range 1.94 ≤ 1.9405. The default geometry
        // therefore passes with 0.5 mm to spare at both ends.
        float inner = 1.2395f;
        float outer = 1.9405f;
        float stopTravel = 0.35f;
        return standOff >= BatonBodySeparation
               && standOff >= inner
               && standOff - stopTravel >= inner
               && BatonSettledRange(standOff, stop) <= outer;
    }

    internal static bool BatonInReach(float range, float verticalGap)
    {
        // Uses the humanoid body profile whatever the target is.
        return BlacksiteEngagementGeometry.InReach(BlacksiteBodyProfile.Humanoid, range, verticalGap);
    }

    internal static float LaneSeparation(float degrees)
    {
        // Chord between two points on a circle of radius BatonStandOff separated by the given
        // angle: 2·r·sin(|θ|/2), where |θ|·π/360 is half the angle in radians. The angle's sign is
        // ignored.
        return (float)(2f * BatonStandOff * Math.Sin(Math.Abs(degrees) * Math.PI / 360d));
    }

    internal static float ImpactLeadSeconds(int swing)
    {
        // The impact lead is the swing's active-from time in BlacksiteBatonPolicy.
        return BlacksiteBatonPolicy.ActiveFrom(swing);
    }

    // The complete animation-lead interval during which a release decision can be revised.
    internal static bool SwingAbortWindow(int swing, float elapsedSeconds)
    {
        // Opens SwingAbortLeadSeconds (0.1 s) before the swing becomes active and closes,
        // exclusively, when its active period ends.
        return elapsedSeconds >= ImpactLeadSeconds(swing) - SwingAbortLeadSeconds
               && elapsedSeconds < BlacksiteBatonPolicy.ActiveUntil(swing);
    }

    internal static bool ShouldAbortSwingFor(BlacksiteBodyProfile profile, int swing, float elapsedSeconds, float predictedRange)
    {
        // Aborts only inside the window, and only when the predicted range leaves the profile's
        // connect band for that swing by more than SwingAbortMargin on either side.
        return SwingAbortWindow(swing, elapsedSeconds)
               && (predictedRange < BlacksiteEngagementGeometry.ConnectInner(profile, swing) - SwingAbortMargin
                   || predictedRange > BlacksiteEngagementGeometry.ConnectOuter(profile, swing) + SwingAbortMargin);
    }

    internal static bool BatonCloseQuartersSwingFor(
        BlacksiteBodyProfile profile,
        int nextSwing,
        float range,
        float verticalGap,
        float facingAngle,
        out int swing)
    {
        // The swing index is set before any rejection, so the out value is 1 or 2 on every return.
        // A count with remainder 2 (e.g. 5) selects swing 2 and others (e.g. 4) swing 1; a
        // negative count gives a negative remainder and so swing 1.
        swing = nextSwing % 3 == 2 ? 2 : 1;
        // Hazard targets never get a close-quarters swing.
        if (profile == BlacksiteBodyProfile.Hazard) return false;
        if (!BlacksiteEngagementGeometry.WithinVerticalReach(verticalGap) || facingAngle >= BatonFacingDegrees)
        {
            return false;
        }

        float minReach = BlacksiteEngagementGeometry.MinReach(profile);
        // Close quarters means strictly inside the profile's minimum reach; a range at or beyond
        // it is rejected.
        if (range >= minReach) return false;
        // The range must also lie in the swing's connect band widened by SwingAbortMargin.
        // ShouldAbortSwingFor uses the same band, so an admitted swing is not aborted while the
        // predicted range stays where it was.
        if (range < BlacksiteEngagementGeometry.ConnectInner(profile, swing) - SwingAbortMargin
            || range > BlacksiteEngagementGeometry.ConnectOuter(profile, swing) + SwingAbortMargin)
        {
            return false;
        }

        return true;
    }

    internal static float CoverRingRadius(bool melee, int step)
    {
        // Melee rings sit at the baton stand-off (1.59 m). Rifle rings use 6 m for steps below 6
        // (half of CoverRingSlots) and 9 m from step 6 onward.
        return melee ? BatonStandOff : step >= CoverRingSlots / 2 ? 9f : RifleCoverRadius;
    }

    // Prospective target tracking is flicker suppression, not tactical cadence. A contradictory
    // sighting is rejected while the sticky expiry of the current target is still in the future.
    internal static float NextTargetStickyDeadline(bool sameTarget, float now, float currentDeadline, float stickSeconds)
    {
        // Re-sighting the current target keeps its existing deadline rather than extending it; a
        // different target starts a fresh stickSeconds window from now.
        return sameTarget ? currentDeadline : now + stickSeconds;
    }

    internal static bool RefusesTargetSwap(
        bool sameTarget,
        bool hasValidTarget,
        bool forcePriority,
        float now,
        float stickyDeadline,
        int incomingPriority,
        int currentPriority)
    {
        // A swap is refused only when all of these hold: the target differs, the current target is
        // valid, priority is not forced, the sticky deadline is still ahead, and the incoming
        // priority is below the current priority + 80. At or after the deadline any different
        // target is accepted.
        return !sameTarget && hasValidTarget && !forcePriority && now < stickyDeadline
               && incomingPriority < currentPriority + TargetSwapMargin;
    }

    internal static int DroneTargetPriority(float distance, bool attackedSquad)
    {
        // Having attacked the squad overrides distance, and a drone at exactly 6 m still counts as
        // near.
        return attackedSquad ? ImmediateAttackerPriority
            : distance <= MonsterPriorityRange ? MonsterNearPriority : MonsterFarPriority;
    }

    internal static bool IsDroneRound(bool engaged, ulong engagedKey, ulong droneKey)
    {
        // Only rounds fired while engaged on the drone's own key count as drone rounds.
        return engaged && engagedKey == droneKey;
    }

    internal static bool DroneRoundSkipsLayer(int layer)
    {
        return layer == LineOfSightLayer || layer == ScanNodeLayer;
    }

    internal static BlacksiteRoundHitStep RoundHitStep(bool droneRound, bool droneHitbox, int layer)
    {
        // A drone hitbox hit wins before any layer test. Otherwise a drone round passes through
        // the line-of-sight (18) and scan-node (22) layers, and everything else is classified
        // normally.
        if (droneHitbox) return BlacksiteRoundHitStep.Drone;
        return droneRound && DroneRoundSkipsLayer(layer)
            ? BlacksiteRoundHitStep.PassThrough
            : BlacksiteRoundHitStep.Classify;
    }

    internal static float PeekCoverScore(bool bodyOccluded, bool peekClear)
    {
        // The four cases score 6 (occluded and clear), 3.5 (clear only), −1.5 (occluded but
        // blocked) and −4 (neither), so any blocked peek scores below any clear one.
        return (bodyOccluded ? CoverBodyOccludedBonus : 0f)
               + (peekClear ? CoverPeekClearBonus : -CoverPeekBlockedPenalty);
    }

    /// <summary>
    /// A monster inside the retreat cone within the contact's distance refutes the goal
    /// inside it.
    /// </summary>
    internal static bool RetreatGoalBlockedByContact(float goalDistance, float contactDistance, float angleDegrees)
    {
        // Both tests are strict: a contact at exactly 60° or at exactly the goal's distance does
        // not block.
        return angleDegrees < JesterBlockedGoalConeDegrees
               && contactDistance < goalDistance;
    }

    // Applies only to the existing player-owned firearm route; every other route keeps its raw amount.
    internal static int VictimOwnedPlayerDamage(int raw, bool gunshot, Func<int, int> incomingFirearmResistance)
    {
        // Non-positive amounts, non-gunshot damage and a missing resistance function all return
        // raw unchanged.
        if (raw <= 0 || !gunshot || incomingFirearmResistance == null) return raw;
        int resisted = incomingFirearmResistance(raw);
        // The resisted amount is clamped to [0, raw], so resistance can only reduce damage: raw 10
        // resisted to 14 stays 10, and resisted to −3 becomes 0.
        return resisted < 0 ? 0 : Math.Min(resisted, raw);
    }
}

/// <summary>
/// Pure contact-speed arithmetic. Sampling, clock ownership and lifetime stay outside so the
/// remaining-range contract can be tested without a contact or a game clock.
/// </summary>
internal static class BlacksiteContactVelocity
{
    internal const float MaximumTrackedSpeed = 13.2f;

    internal static bool IsLocomotion(float vx, float vy, float vz)
    {
        // Compares squared magnitudes to avoid a square root (13.2² = 174.24). A speed exactly at
        // the cap counts as locomotion, and NaN components give false.
        return vx * vx + vy * vy + vz * vz <= MaximumTrackedSpeed * MaximumTrackedSpeed;
    }

    internal static float RadialSpeed(
        float contactVx,
        float contactVy,
        float contactVz,
        float selfVx,
        float selfVy,
        float selfVz,
        float towardX,
        float towardY,
        float towardZ)
    {
        // Projects the relative velocity (contact minus self) onto the unit toward vector; the
        // result is positive when that velocity points along toward. Example: toward (2,0,0),
        // contact vx 1 and self vx 3 give (−2·2)/2 = −2. A toward vector shorter than 0.0001 gives
        // 0.
        float distance = (float)Math.Sqrt(towardX * towardX + towardY * towardY + towardZ * towardZ);
        if (distance <= 0.0001f) return 0f;
        return ((contactVx - selfVx) * towardX + (contactVy - selfVy) * towardY + (contactVz - selfVz) * towardZ)
               / distance;
    }

    internal static float PredictRange(float range, float radialSpeed, float leadSeconds)
    {
        // A negative lead counts as zero, and the prediction never drops below zero. Range 2,
        // radial −3 and lead 0.5 give 0.5; lead 1 would give −1, clamped to 0.
        float predicted = range + radialSpeed * (leadSeconds > 0f ? leadSeconds : 0f);
        return predicted > 0f ? predicted : 0f;
    }
}

/// <summary>
/// Maps contracts to their retrieval shape. Classification only here; every behavioural
/// consumer must treat <see cref="BlacksiteContractMode.HardDrive"/> and
/// <see cref="BlacksiteContractMode.PayloadCart"/> as the one shared primary-objective shape.
/// </summary>
internal static class BlacksiteContractModes
{
    /// <summary>
    /// ContainmentBreach and any type not listed map to Excluded; None and the other listed types
    /// use Default.
    /// </summary>
    internal static BlacksiteContractMode Mode(TelviVia.Contracts._Shared.MoonContractType contract) => contract switch
    {
        TelviVia.Contracts._Shared.MoonContractType.None => BlacksiteContractMode.Default,
        TelviVia.Contracts._Shared.MoonContractType.ContainmentBreach => BlacksiteContractMode.Excluded,
        TelviVia.Contracts._Shared.MoonContractType.Payload => BlacksiteContractMode.PayloadCart,
        TelviVia.Contracts._Shared.MoonContractType.ShadowRaid => BlacksiteContractMode.HardDrive,
        TelviVia.Contracts._Shared.MoonContractType.Whistleblower => BlacksiteContractMode.WitnessEscort,
        TelviVia.Contracts._Shared.MoonContractType.BlackoutAudit => BlacksiteContractMode.Default,
        TelviVia.Contracts._Shared.MoonContractType.Survey => BlacksiteContractMode.Default,
        TelviVia.Contracts._Shared.MoonContractType.PestControl => BlacksiteContractMode.Default,
        TelviVia.Contracts._Shared.MoonContractType.WasteDisposal => BlacksiteContractMode.Default,
        TelviVia.Contracts._Shared.MoonContractType.LguDataRetrieval => BlacksiteContractMode.Default,
        TelviVia.Contracts._Shared.MoonContractType.LguExtermination => BlacksiteContractMode.Default,
        TelviVia.Contracts._Shared.MoonContractType.LguExtraction => BlacksiteContractMode.Default,
        TelviVia.Contracts._Shared.MoonContractType.LguExorcism => BlacksiteContractMode.Default,
        TelviVia.Contracts._Shared.MoonContractType.LguDefusal => BlacksiteContractMode.Default,
        _ => BlacksiteContractMode.Excluded,
    };

    /// <summary>
    /// The cart and hard-drive modes have a primary objective unconditionally. Witness escort has
    /// one only when escort is enabled, and every other mode has none.
    /// </summary>
    internal static bool HasPrimaryObjective(BlacksiteContractMode mode, bool witnessEscortEnabled) => mode switch
    {
        BlacksiteContractMode.PayloadCart => true,
        BlacksiteContractMode.HardDrive => true,
        BlacksiteContractMode.WitnessEscort => witnessEscortEnabled,
        _ => false
    };

    /// <summary>
    /// A primary objective suppresses any fallback. Without one, Apparatus is chosen when it is
    /// available and Salvage otherwise.
    /// </summary>
    internal static BlacksiteFallbackMission Fallback(bool hasPrimary, bool apparatusAvailable) =>
        hasPrimary ? BlacksiteFallbackMission.None
        : apparatusAvailable ? BlacksiteFallbackMission.Apparatus
        : BlacksiteFallbackMission.Salvage;
}
