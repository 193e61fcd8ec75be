/*
 * Enumerations for the retrieval escalation's soldiers, ship, objectives, routes, combat, audio
 * and diagnostics. Many are byte-backed and the rest use the default int. BlacksiteLiftOffHold,
 * BlacksiteStationVeto and BlacksiteWeaponReach are [Flags] sets meant to be combined bitwise.
 * Some members carry explicit values that leave unnamed numbers between them, and some enums share
 * member names under different numbers, so converting between such enums must go by name, not by
 * cast. Where the first member is not None, a default-initialised field reads as that first
 * member.
 */
using System;

namespace TelviVia.Escalations.BlacksiteRetrieval;

internal enum BlacksiteAimAnchor : byte
{
    None,
    ContactBody,
    CaptureAnchor
}

internal enum BlacksiteAssignmentGoalKind : byte
{
    Travel,
    Interact,
    Hold,
    Post
}

internal enum BlacksiteAttackWindow : byte
{
    Contact,
    NativeState,
    AnimationEvent,
    NativeHook,
    PredatorCapture
}

internal enum BlacksiteAttemptOutcome
{
    Completed,
    Failed,
    Interrupted
}

internal enum BlacksiteAudioCue
{
    SingleShot,
    BurstShot,
    Grenade,
    Footstep
}

internal enum BlacksiteBackupPhase : byte
{
    Dispatched,
    EntranceTransition,
    TravelToReportedFloor,
    LocalSupportArrival,
    CombatOrSearch,
    Released
}

internal enum BlacksiteBatonPhase : byte
{
    Stowed,
    Drawing,
    Ready,
    Swing,
    Stowing
}

internal enum BlacksiteBehaviour
{
    None,
    IdleWithGoal,
    SquadOrder,
    ObjectiveJob,
    Combat,
    Evade,
    Withdrawal,
    EntranceTraversal,
    CommittedTraversal,
    Hold
}

internal enum BlacksiteBlockedCause
{
    None,
    NoReachableCandidate,
    PlanningBudget
}

internal enum BlacksiteBoardingFact : byte
{
    Boarded,
    Crossing,
    Queued,
    Elevator,
    Entrance,
    Route,
    Stranded
}

internal enum BlacksiteBodyProfile : byte
{
    None,
    Humanoid,
    GroundCrawler,
    Flyer,
    Ceiling,
    Giant,
    Hazard
}

/// <summary>
/// Type of BlacksiteMotionSample.BodyWriter; an unset sample reads Agent, the member at 0.
/// </summary>
internal enum BlacksiteBodyWriter : byte
{
    Agent,
    Crossing,
    Seated
}

/// <summary>
/// Shares Granted, Renewed, Queued and Refused with BlacksiteWaitOutcome but numbers them 1, 2, 6
/// and 5 against 0, 1, 2 and 3 there, so map between them by name.
/// </summary>
internal enum BlacksiteBrokerAction
{
    None,
    Granted,
    Renewed,
    Released,
    Expired,
    Refused,
    Queued,
    Advanced
}

internal enum BlacksiteCargoLaneKind : byte
{
    DropLanding,
    Passage,
    Egress,
    LadderFoot,
    LadderStaging,
    CartStaging,
    EntranceRoute
}

internal enum BlacksiteCartStuckAnswer : byte
{
    None,
    ShipLift,
    WriteOff
}

internal enum BlacksiteCombatLifetimeAction
{
    Preserve,
    Tick,
    Reset
}

internal enum BlacksiteCommitmentKind : byte
{
    None,
    Travel,
    Push,
    Dwell,
    Seat,
    Crossing,
    Queue,
    Combat,
    Stranded
}

internal enum BlacksiteContractMode : byte
{
    Excluded,
    Default,
    PayloadCart,
    HardDrive,
    WitnessEscort
}

/// <summary>
/// Values run 0–4, then Cleanup jumps to 7; 5 and 6 have no name, so a cast from 5 yields an
/// unnamed value that no switch case on a named member will match.
/// </summary>
internal enum BlacksiteCustodyBreak
{
    None,
    WitnessDead,
    Knockdown,
    EscortDead,
    EscortStunned,
    Cleanup = 7
}

/// <summary>
/// DeathOwnsBody is 0, Hiding 1 and Cower 3; 2 has no name.
/// </summary>
internal enum BlacksiteCustodyRelease
{
    DeathOwnsBody,
    Hiding,
    Cower = 3
}

internal enum BlacksiteCustodyStage
{
    Free,
    Held,
    Broken
}

internal enum BlacksiteDecisionCause : byte
{
    None,
    Spawned,
    Order,
    Outcome,
    Wake,
    World,
    Crossing,
    Casualty,
    Custody,
    Phase,
    Stimulus,
    Transfer,
    Exclusive
}

internal enum BlacksiteDeckBake : byte
{
    None,
    Baking,
    Ready
}

internal enum BlacksiteDepartureVerdict : byte
{
    Hold,
    AllBoarded,
    Stranded
}

internal enum BlacksiteDeployResult : byte
{
    Pending,
    Failed,
    Complete
}

internal enum BlacksiteDeploymentDuty : byte
{
    Raider,
    ShipGuard
}

internal enum BlacksiteEngagementOutcome : byte
{
    Firing,
    Aiming,
    Closing,
    Holding,
    NoLine,
    OutOfBand,
    NotArmed,
    NoContact
}

internal enum BlacksiteEngagementRole : byte
{
    Melee,
    Rifle,
    Carrier,
    Guard
}

internal enum BlacksiteExtractionStep : byte
{
    Raid,
    PickupRequested,
    ShipReturning,
    ShipReady,
    CargoLift,
    PersonnelClimb,
    Departed
}

internal enum BlacksiteFallbackMission : byte
{
    None,
    Apparatus,
    Salvage
}

internal enum BlacksiteFirePoseKind
{
    Unsupported,
    Aimed,
    Raise,
    PatrolOverlay
}

/// <summary>
/// Ready, Disabled, Reloading, Recovering and GrenadeCommitted also appear in BlacksiteWeaponState
/// in a different order (Disabled is 1 here and 5 there), so translate between the two by name.
/// </summary>
internal enum BlacksiteFireReadiness
{
    Ready,
    Disabled,
    Reloading,
    Recovering,
    GrenadeCommitted,
    Firing,
    Repositioning,
    NoTarget,
    Ineligible,
    OutOfRange,
    LostSight,
    Acquiring,
    Settling,
    FriendlyLane,
    PoseMissing,
    PoseNotEngaged,
    PoseBlending,
    HandsBusy,
    GripMisaligned,
    AnimatorMissing,
    AnimatorTransition,
    AnimationState,
    BodyMisaligned,
    RifleMisaligned,
    ApproachBlocked,
    Turning,
    HoldingLane,
    SuppressionStale
}

internal enum BlacksiteFollowTarget : byte
{
    None,
    Anchor
}

internal enum BlacksiteFormationKind : byte
{
    LooseWedge,
    StaggeredColumn,
    SpreadSecurity,
    InteractionStack,
    SearchSectors,
    EscortDiamond,
    BoardingColumn
}

internal enum BlacksiteGuardPhase : byte
{
    Walk,
    Dwell,
    Look,
    Alert,
    Respond,
    Yield
}

internal enum BlacksiteHandOwner
{
    Weapon,
    Cargo,
    Releasing,
    Traversal,
    Incapacitated
}

/// <summary>
/// Numbered to match the Drive constants of BlacksiteActivityWire, from AtExpectedTarget at 0 to
/// Missing at 6.
/// </summary>
internal enum BlacksiteHardDriveState
{
    AtExpectedTarget,
    Loose,
    PlayerHeld,
    SoldierHeld,
    InShip,
    Extracted,
    Missing
}

internal enum BlacksiteHitchScope : byte
{
    BeginLandingJob,
    AircraftInbound,
    PayloadCartActivation,
    TouchdownNavigation,
    ShipLanded,
    SoldierDeploySlice,
    ShipUpdate,
    SoldierUpdate,
    MissionUpdate,
    SquadPerception,
    SoldierVanillaUpdate,
    SoldierAnimation,
    SoldierPresentation,
    SoldierLights,
    SoldierAudio,
    SoldierNavigator,
    SoldierCombat,
    SoldierBrain,
    SoldierAimPose,
    SoldierLateUpdate,
    SoldierDiagnostics,
    UatSink
}

internal enum BlacksiteHolderRelease
{
    Keep,
    ProgressBudget
}

internal enum BlacksiteIdleFacingMode
{
    Settle,
    TurnNow
}

internal enum BlacksiteIdleGoal : byte
{
    Patrol,
    Lane,
    Coverage,
    Frontier,
    Observe,
    Blocked
}

internal enum BlacksiteIdlePhase : byte
{
    None,
    Hold,
    Successor,
    Rally
}

internal enum BlacksiteIdleSuccessor : byte
{
    None,
    CoverStep,
    FrontierTile,
    Regroup,
    GuardPost,
    RallyHold
}

/// <summary>
/// Elevator is set to 4, so ContainerOverride is 5 and CacheOverride 6; 3 has no name.
/// </summary>
internal enum BlacksiteInteractionKind
{
    None,
    Door,
    Entrance,
    Elevator = 4,
    ContainerOverride,
    CacheOverride
}

/// <summary>
/// Complete is set to 8 and Failed follows as 9; Confirm is 6, so 7 has no name.
/// </summary>
internal enum BlacksiteInteractionPhase
{
    None,
    Reserved,
    Queued,
    Approach,
    Align,
    Perform,
    Confirm,
    Complete = 8,
    Failed
}

/// <summary>
/// Failed is 4, leaving 3 unnamed; Complete here is 2, unlike BlacksiteInteractionPhase.Complete at
/// 8.
/// </summary>
internal enum BlacksiteInteractionTickResult
{
    Inactive,
    Running,
    Complete,
    Failed = 4
}

internal enum BlacksiteJobKind
{
    Objective,
    Egress,
    Infiltrate,
    Guard,
    Sweep,
    Escort,
    Rally,
    PlayerResponse,
    Backup,
    PullLever
}

internal enum BlacksiteJobPhase
{
    Travel,
    Waiting,
    Approach,
    Interact,
    Carry,
    Load,
    Recover,
    Holding
}

internal enum BlacksiteJobResult
{
    Continue,
    Reassign,
    LocalFailure,
    Completed,
    Invalidated,
    Unreachable
}

internal enum BlacksiteKeepOutClaim : byte
{
    Clear,
    Pushed,
    Refused
}

internal enum BlacksiteLadderPhase : byte
{
    None,
    Approaching,
    Mounting,
    Climbing,
    Dismounting
}

internal enum BlacksiteLifecycleState : byte
{
    Active,
    Traversing,
    Boarded,
    Captured,
    Dead,
    Consumed,
    Converted
}

internal enum BlacksiteLiftOffBody : byte
{
    Player,
    Member,
    Cart,
    Enemy
}

/// <summary>
/// Bit set: holds add up, for example Player | Cart is 2 + 8 = 10, and None (0) means nothing
/// holds; test one bit with (value &amp; Cart) != 0.
/// </summary>
[Flags]
internal enum BlacksiteLiftOffHold : byte
{
    None = 0,
    Occupant = 1,
    Player = 2,
    CargoOnCable = 4,
    Cart = 8
}

/// <summary>
/// OwnedByMotor is 3 here but 2 in BlacksiteMotionResult.
/// </summary>
internal enum BlacksiteMotionOutcome
{
    Moving,
    Blocked,
    Arrived,
    OwnedByMotor
}

internal enum BlacksiteMotionResult
{
    Issued,
    Unchanged,
    OwnedByMotor,
    Dropped
}

internal enum BlacksiteNoContactAction
{
    ResumeDuty,
    FinishAction,
    ContinueReposition,
    Hold,
    Search
}

internal enum BlacksiteObjectiveAvailability
{
    Available,
    Unavailable
}

internal enum BlacksiteObjectiveCloseCause
{
    Completed,
    Interrupted,
    ProgressBudget,
    Abandoned,
    Invalidated,
    ApproachUnreachable,
    Unknown,
    Unreachable,
    RoundEnded,
    NoDeliverablePose,
    NoCartRoute,
    ObjectDestroyed
}

internal enum BlacksiteObjectiveWithdrawal
{
    None,
    LocalProbes,
    AttemptsExhausted,
    NoStandingPoint,
    MissionAttemptsExhausted,
    CartImmovable
}

internal enum BlacksiteOrderPace : byte
{
    Normal,
    Stroll,
    Urgent
}

internal enum BlacksitePassageResult
{
    Moving,
    Complete,
    Blocked
}

/// <summary>
/// Type of BlacksiteMotionSample.Path; None at 0 is also the value of an unset sample.
/// </summary>
internal enum BlacksitePathState
{
    None,
    Pending,
    Complete,
    Partial,
    Invalid
}

/// <summary>
/// Not numbered like BlacksiteObjectivePhase: Staged is 3 here and 6 there.
/// </summary>
internal enum BlacksitePossession : byte
{
    None,
    Claimed,
    Held,
    Staged,
    Aboard,
    Gone
}

internal enum BlacksitePredatorHoldStage : byte
{
    None,
    Held,
    Consumed
}

internal enum BlacksitePreparationOwner
{
    Audio,
    Prewarm
}

/// <summary>
/// None is set to -1, so AudioProbe takes 0; default(BlacksitePreparationUnit) is therefore
/// AudioProbe, not None, and a missing unit has to be written as None explicitly.
/// </summary>
internal enum BlacksitePreparationUnit
{
    None = -1,
    AudioProbe,
    AudioLoad,
    AudioMeasure,
    AudioScale,
    ShipCollect,
    ShipWarm,
    Controller,
    VoiceClip,
    Compile
}

internal enum BlacksiteReleaseCause : byte
{
    None,
    PlanRefused,
    NoProgress,
    Threat,
    Separated,
    Stunned,
    PlayerTook,
    PortalRefused,
    Delivered,
    HolderLost,
    ApproachRefused,
    MissionEnded,
    ResponsibilityChange,
    Incapacitated,
    IncapacitatedAwayFromThrust,
    CargoThreat,
    LostHandle,
    Cleanup,
    Defeated,
    TeleporterCommitted,
    PortalCommitFailed,
    PayloadRecovered
}

internal enum BlacksiteRepositionReason
{
    None,
    TooClose,
    OutOfRange,
    LostSight,
    BlockedLane,
    NoEffect,
    Strafe
}

internal enum BlacksiteResourceKind
{
    None,
    Doorway,
    RouteDoorway,
    ObjectiveLock,
    Elevator,
    WorldLadder,
    ShipLadder,
    Objective,
    ObjectiveBoard
}

internal enum BlacksiteResponseGoal : byte
{
    SupportSlot,
    FloorNode,
    EntranceHold,
    FloorAnchor,
    Blocked
}

/// <summary>
/// Numbered to match the Mission constants of BlacksiteActivityWire, 0–13.
/// </summary>
internal enum BlacksiteRetrievalMissionState
{
    Scheduled,
    Inbound,
    Deploying,
    Infiltrating,
    ApproachingExpectedDrive,
    Overriding,
    Inspecting,
    TrackingMissingDrive,
    RecoveringDrive,
    EscortingCarrier,
    Extracting,
    Recovered,
    Denied,
    Aborted
}

/// <summary>
/// Matches the Outcome constants of BlacksiteActivityWire, from Pending at 0 to Aborted at 3.
/// </summary>
internal enum BlacksiteRetrievalOutcome
{
    Pending,
    Recovered,
    Denied,
    Aborted
}

internal enum BlacksiteReturnRule
{
    None,
    RaidersGone,
    Clock,
    ObjectivesDone,
    Withdrawal,
    ObjectivesLost,
    PrimarySecured,
    PrimaryStaged
}

/// <summary>
/// None is the last member, at 2, so an unset field reads ContactGround, not None.
/// </summary>
internal enum BlacksiteRingPlane : byte
{
    ContactGround,
    CarrierFeet,
    None
}

internal enum BlacksiteRoundHitStep : byte
{
    Classify,
    Drone,
    PassThrough
}

internal enum BlacksiteRouteGap : byte
{
    None,
    NoPath,
    RefusedLink,
    Flooded,
    NoTransition
}

internal enum BlacksiteRouteLegKind : byte
{
    None,
    Walk,
    Entrance,
    ElevatorCar,
    OperableDoor
}

internal enum BlacksiteRouteReach : byte
{
    Reachable,
    PartialFrontier,
    Unsupported
}

internal enum BlacksiteShipCrossingKind : byte
{
    RopeDescend,
    RopeAscend,
    LipDrop,
    LadderUp
}

internal enum BlacksiteShipMaterialStage
{
    Collect,
    Warm,
    Done
}

/// <summary>
/// Matches the Ship constants of BlacksiteActivityWire, from Inbound at 0 to Returning at 7.
/// </summary>
internal enum BlacksiteShipPhase : byte
{
    Inbound,
    Landed,
    Boarding,
    Departing,
    Departed,
    LeavingRendezvous,
    Offsite,
    Returning
}

internal enum BlacksiteShotImpactKind : byte
{
    None,
    World,
    Player,
    Enemy,
    FriendlySuppressed,
    Drone
}

internal enum BlacksiteSoldierReactionKind : byte
{
    None,
    Noise,
    LoudNoise,
    Explosion,
    DirectDamage,
    Stun,
    EnemyCollision,
    BoardingFlinch,
    ShoutWhileInjured,
    CarcassDisturbed
}

internal enum BlacksiteSoldierTacticalRole : byte
{
    Leader,
    Pointman,
    Rifleman,
    Support,
    RearGuard
}

/// <summary>
/// Type of BlacksiteMotionSample.SpeedOwner; CombatFire is last, at 15, after Unknown.
/// </summary>
internal enum BlacksiteSpeedOwner
{
    None,
    ApproachSlowdown,
    Crouch,
    Web,
    Payload,
    Pursuit,
    Follow,
    Hold,
    ArrivalBand,
    AgentStopped,
    Acceleration,
    AutoBraking,
    PathPending,
    OffMesh,
    Unknown,
    CombatFire
}

internal enum BlacksiteSquadFocusKind : byte
{
    None,
    Objective,
    Carrier,
    Search
}

/// <summary>
/// Deploy at 0 through Hold at 12 match the Order constants of BlacksiteActivityWire; Support (13)
/// through Recover (16) have no matching constant.
/// </summary>
internal enum BlacksiteSquadOrderKind : byte
{
    Deploy,
    Infiltrate,
    ApproachObjective,
    OverrideObjective,
    InspectObjective,
    TrackDrive,
    RecoverDrive,
    Contact,
    SearchLastKnown,
    EscortCarrier,
    Extract,
    Board,
    Hold,
    Support,
    Route,
    SupportRendezvous,
    Recover
}

internal enum BlacksiteStallOwner
{
    Moving,
    Seated,
    Crossing,
    Combat,
    Dwell,
    Arrived,
    Stalled
}

internal enum BlacksiteStanceReason
{
    Rest,
    Engaging,
    WeaponAction,
    Cargo,
    Releasing,
    TraversalState,
    TraversalWalk,
    Incapacitated
}

/// <summary>
/// Bit set like BlacksiteLiftOffHold, with CargoOnCable the only name both share, at the same value
/// 4; for example MemberOnRope | PlayerAboard is 1 + 8 = 9.
/// </summary>
[Flags]
internal enum BlacksiteStationVeto : byte
{
    None = 0,
    MemberOnRope = 1,
    PlayerOnRope = 2,
    CargoOnCable = 4,
    PlayerAboard = 8
}

internal enum BlacksiteSupportFallback : byte
{
    Ring,
    HoldWhereItStands
}

internal enum BlacksiteThreatIntent : byte
{
    Ignore,
    Engage,
    Rescue,
    Evade,
    Withdraw,
    Watch
}

internal enum BlacksiteThreatProximity
{
    None,
    ThreatRadius,
    MeleeReach
}

internal enum BlacksiteThreatState : byte
{
    Idle,
    Searching,
    Chasing,
    Hostile,
    CeilingHeld,
    AttachedToAlly,
    AttachedToPlayer,
    Stunned,
    Dead
}

internal enum BlacksiteTouchdownStep : byte
{
    Fly,
    BeginBake,
    HoldForBake,
    Land
}

internal enum BlacksiteTravellerKind : byte
{
    Soldier,
    Cart
}

/// <summary>
/// LadderDown is 4, Jump is set to 6 and JumpRunning follows as 7; 5 has no name.
/// </summary>
internal enum BlacksiteTraversalKind : byte
{
    None,
    RopeDescend,
    RopeAscend,
    LadderUp,
    LadderDown,
    Jump = 6,
    JumpRunning
}

internal enum BlacksiteUnreachableRetarget : byte
{
    None,
    Crossing,
    Replanned
}

/// <summary>
/// Twenty-five members, from InitialEntry at 0 to AcknowledgeContact at 24.
/// </summary>
internal enum BlacksiteVoiceEvent
{
    InitialEntry,
    PlayerContact,
    MonsterContact,
    TacticalAction,
    DriveMissing,
    DriveAcquired,
    CasualtyEscalation,
    KillClear,
    GrenadeWarning,
    BackupRequested,
    BackupAcknowledged,
    Searching,
    Reacquired,
    CargoDeposited,
    Pickup,
    Patrol,
    ObjectiveSighted,
    WitnessSighted,
    WitnessTaken,
    ObjectiveTaken,
    ObjectiveLost,
    MemberBoarded,
    ShipDeparting,
    AcknowledgeOrder,
    AcknowledgeContact
}

/// <summary>
/// A single member, so every value of this type, default included, is either ShipReady or an
/// unnamed number.
/// </summary>
internal enum BlacksiteWaitKind : byte
{
    ShipReady
}

internal enum BlacksiteWaitOutcome
{
    Granted,
    Renewed,
    Queued,
    Refused
}

/// <summary>
/// Any is Baton | Rifle = 3, so (reach &amp; Rifle) != 0 holds for both Rifle and Any.
/// </summary>
[Flags]
internal enum BlacksiteWeaponReach : byte
{
    None = 0,
    Baton = 1,
    Rifle = 2,
    Any = Baton | Rifle
}

/// <summary>
/// FiringBurst stands where BlacksiteFireReadiness has Firing, at 1 here against 5 there.
/// </summary>
internal enum BlacksiteWeaponState : byte
{
    Ready,
    FiringBurst,
    Recovering,
    Reloading,
    GrenadeCommitted,
    Disabled
}

internal enum BlacksiteWorldChange : byte
{
    None,
    New,
    Reacquired,
    Refreshed
}

internal enum BlacksiteWorldClass : byte
{
    Unknown,
    Player,
    Monster,
    Hazard,
    Witness,
    Objective,
    Drone
}

internal enum BlacksiteWorldSource : byte
{
    Saw,
    Heard,
    Told,
    Live
}

/// <summary>
/// Hold is 0, the value an unset field reads as.
/// </summary>
internal enum MaskedGrabStep : byte
{
    Hold,
    Release,
    Convert,
    Forget
}

/// <summary>
/// Values of the replicated rope direction byte: 0 is off the rope.
/// </summary>
internal enum BlacksiteRopeDirection : sbyte
{
    /// <summary>
    /// As the first member it is 0, which is also default(BlacksiteRopeDirection), so an unset
    /// field reads as off the rope.
    /// </summary>
    Holstered
}
