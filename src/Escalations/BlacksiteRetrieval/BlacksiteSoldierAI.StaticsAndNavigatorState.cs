/*
 * Holds the type-wide caches shared by every BlacksiteSoldierAI and the state of its nested
 * BlacksiteNavigator. Animator parameter and state names are hashed once when the type
 * initializes, and several static lists, sets and dictionaries serve as shared scratch and lookup
 * storage across all soldiers. The navigator keeps one soldier's per-instance movement state: the
 * NavMeshAgent, motion and body-writer ownership, dwell timers, issued and last destinations, ship
 * crossings and world-ladder queueing. Its read-only properties combine these fields into dwell,
 * hold, goal and route answers, and InvalidateDestination clears the destination fields together.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;
using TelviVia.Escalations._Shared;

namespace TelviVia.Escalations.BlacksiteRetrieval;

public sealed partial class BlacksiteSoldierAI : EnemyAI, IVisibleThreat, ISwitchOperator
{
    /// <summary>
    /// Parameter names are turned into integer ids once, so setters pass ints rather than strings;
    /// each name must match a parameter in the soldier's animator controller for the set to land.
    /// </summary>
    private static readonly int MoveSpeedHash = Animator.StringToHash("MoveSpeed");
    private static readonly int PlanarVelocityXHash = Animator.StringToHash("PlanarVelocityX");
    private static readonly int PlanarVelocityYHash = Animator.StringToHash("PlanarVelocityY");
    private static readonly int TurnRateHash = Animator.StringToHash("TurnRate");
    private static readonly int GroundedHash = Animator.StringToHash("Grounded");
    private static readonly int StanceHash = Animator.StringToHash("Stance");
    private static readonly int IdentitySeedHash = Animator.StringToHash("IdentitySeed");
    private static readonly int AnimationPhaseHash = Animator.StringToHash("AnimationPhase");
    private static readonly int FireHash = Animator.StringToHash("Fire");
    private static readonly int HitHash = Animator.StringToHash("Hit");
    private static readonly int ReloadHash = Animator.StringToHash("Reload");
    private static readonly int SignalHash = Animator.StringToHash("Signal");
    private static readonly int RadioHash = Animator.StringToHash("Radio");
    private static readonly int DeadHash = Animator.StringToHash("Dead");
    private static readonly int MoveXHash = Animator.StringToHash("MoveX");
    private static readonly int MoveZHash = Animator.StringToHash("MoveZ");
    private static readonly int SpeedHash = Animator.StringToHash("Speed");
    private static readonly int AimingHash = Animator.StringToHash("Aiming");
    private static readonly int CrouchedHash = Animator.StringToHash("Crouched");
    private static readonly int TurnAngleHash = Animator.StringToHash("TurnAngle");
    private static readonly int HandsUnavailableHash = Animator.StringToHash("HandsUnavailable");
    private static readonly int DeathVariantHash = Animator.StringToHash("DeathVariant");
    private static readonly int ClimbRateHash = Animator.StringToHash("ClimbRate");
    private static readonly int ClimbingHash = Animator.StringToHash("Climbing");
    /// <summary>
    /// Unlike the hashes above, these are names of animator states rather than parameters, hashed
    /// the same way for comparison with state ids.
    /// </summary>
    private static readonly int StandingPatrolStateHash = Animator.StringToHash("StandingPatrol");
    private static readonly int StandingAimedStateHash = Animator.StringToHash("StandingAimed");
    private static readonly int CrouchedLocomotionStateHash = Animator.StringToHash("CrouchedLocomotion");
    private static readonly int StandingFireStateHash = Animator.StringToHash("StandingFire");
    private static readonly int CrouchFireStateHash = Animator.StringToHash("CrouchFire");
    /// <summary>
    /// Built when the type initializes from name lists kept in BlacksiteStancePolicy, so editing
    /// those lists changes what these arrays hold.
    /// </summary>
    private static readonly int[] StanceOwnedStateHashes = HashStates(BlacksiteStancePolicy.StanceOwnedStateNames);
    private static readonly int[] RestStanceStateHashes = HashStates(BlacksiteStancePolicy.RestStanceStateNames);
    private static readonly int RestIdleVariantStateHash = Animator.StringToHash("RestIdleVariant");
    private static readonly int LocomotionStateHash = Animator.StringToHash("Locomotion");
    private static readonly int RifleLadderClimbStateHash = Animator.StringToHash("LadderClimb");
    private static readonly int RifleLadderTopOutStateHash = Animator.StringToHash("LadderTopOut");

    /// <summary>
    /// Four spellings of a speaking flag, covering both casings with and without an "Is" prefix.
    /// </summary>
    private static readonly string[] VoiceSpeakingMemberNames = { "IsSpeaking", "isSpeaking", "Speaking", "speaking" };
    /// <summary>
    /// Static, so one map is shared by every soldier; entries stay until explicitly removed, not
    /// when a soldier goes away.
    /// </summary>
    private static readonly Dictionary<ulong, Vector3> LastPlayerPositions = new();
    /// <summary>
    /// Sets of clip ids; adding an id twice leaves one entry.
    /// </summary>
    private static readonly HashSet<int> FootstepEventClipIds = new();
    private static readonly HashSet<int> CombatEventClipIds = new();
    private static readonly List<Light> CensusLights = new();
    private static readonly List<SkinnedMeshRenderer> CensusSkins = new();
    /// <summary>
    /// Starts with room for eight entries and grows if more are added; shared, so it keeps whatever
    /// the last caller left in it.
    /// </summary>
    private static readonly List<AnimatorClipInfo> GaitClipScratch = new(8);
    /// <summary>
    /// Preallocated for 768 characters and grows past that if needed; being static, it retains
    /// earlier text until cleared.
    /// </summary>
    private static readonly StringBuilder GaitLine = new(768);
    private static readonly int[] CarryStateHashes =
    {
        Animator.StringToHash("CarryOneHanded"),
        Animator.StringToHash("CarryTwoHanded"),
    };

    /// <summary>
    /// Baton scratch collections are static and shared by all soldiers rather than owned by one.
    /// </summary>
    private static readonly List<BlacksiteSoldierAI> BatonPeerScratch = new();
    private static readonly List<BlacksiteSoldierAI> BatonCarrierScratch = new();
    /// <summary>
    /// Keyed by soldier instance, so each entry keeps that soldier referenced until the entry is
    /// removed.
    /// </summary>
    private static readonly Dictionary<BlacksiteSoldierAI, Vector3> BatonLaneClaims = new();
    private static readonly List<BlacksiteSoldierAI> BatonClaimScratch = new();
    /// <summary>
    /// Offsets fan outward from the centre lane, alternating sides: 0, then +1, -1, +2, -2, and
    /// finally +3 with no matching -3, giving six candidates.
    /// </summary>
    private static readonly int[] BatonLaneSteps = { 0, 1, -1, 2, -2, 3 };
    /// <summary>
    /// Computed once at type initialization and exposed internally so other classes read the same
    /// value.
    /// </summary>
    internal static readonly float MeleeLaneHoldRange =
        1.59f + BlacksiteCombatPolicy.LaneSeparation(60f);

    /// <summary>
    /// Six labels, each carrying the "idle:" prefix.
    /// </summary>
    private static readonly string[] IdleIssuers =
    { "idle:None", "idle:CoverStep", "idle:FrontierTile", "idle:Regroup", "idle:GuardPost", "idle:RallyHold" };

    /// <summary>
    /// Evaluated once at type initialization from the policy with the arguments 1 and 1.8.
    /// </summary>
    private static readonly float EyeHeight =
        BlacksiteSightPolicy.EyeHeight(1f, 1.8f);

    internal sealed partial class BlacksiteNavigator : IDisposable
    {
        private NavMeshAgent _agent;
        private BlacksiteInteractionCoordinator _interactionCoordinator;
        private bool _followingGroundRoute;
        private bool _groundRouteHasFurtherWaypoint;
        private Vector3 _lastDestination;
        private bool _hasLastDestination;
        /// <summary>
        /// The ground-route stopping distance (0.25) is much tighter than this default (1.1).
        /// </summary>
        private const float DefaultStoppingDistance = 1.1f;
        private const float GroundRouteStoppingDistance = 0.25f;
        private bool _worldInteractionStoppingDistanceOverridden;
        private float _worldInteractionStoppingDistance;
        private BlacksiteApproachProfile _approach;
        private BlacksiteApproachProfile _combatApproach;
        private readonly BlacksiteSoldierAI _soldier;
        private readonly BlacksiteMotionOwner _motion;
        private BlacksiteBodyWriter _bodyWriter;
        /// <summary>
        /// Dwell end time; it works together with _patrolAlertUntil through DwellUntil.
        /// </summary>
        private float _dwellUntil;
        private string _dwellReason;
        private float _patrolAlertUntil;
        private bool _disposed;
        private bool _issuedGoalArrived;
        private bool _groundRouteLegDue;
        private bool _atRouteEnd;
        private BlacksiteBodyWriter _observedWriter;
        /// <summary>
        /// Interval in seconds, held as a constant.
        /// </summary>
        private const float MotionRequestRepeatSeconds = 5f;
        private bool _payloadCoupled;
        private bool _payloadPositionOwed;
        private bool _passengerHeld;
        private bool _passengerUpdatePosition;
        private bool _passengerUpdateRotation;
        private float _orderArrivalTolerance;
        private BlacksiteLinkCrossing _jump;
        private bool _areaMaskLogged;
        private const float BackOffMaxMetres = 1f;
        private Vector3 _issuedDestination;
        private bool _hasIssuedDestination;
        private float _claimOffset;
        private Vector3 _issuedGoal;
        private string _issuedLeg;
        private Vector3 _goalTestCentre;
        private float _goalTestRadius;
        private float _goalTestStop;
        private bool _hasGoalTest;
        private BlacksiteSpeedOwner _commandedSpeedOwner;
        private int _droppedIssues;
        private bool _roomAdvancePending;
        private int _routeCornerCount;
        private Vector3 _routeCornersEnd;
        private Vector3 _lastGoodNavPosition;
        private bool _hasLastGoodNavPosition;
        /// <summary>
        /// Internal constants, readable by other types in the assembly.
        /// </summary>
        internal const float VerticalReboundMetres = 1.96f;
        internal const float MinObstacleRadius = 0.9f;
        internal const float RouteLeadMetres = 2f;
        private bool _stranded;
        private BlacksiteShipController _crossingShip;
        private bool _crossingBoards;
        private Vector3 _crossingNavEnd;
        private BlacksiteShipController _directBoardShip;
        private Vector3 _directBoardStart;
        private Vector3 _directBoardEnd;
        private int _directBoardAskedDecision;
        private const string ShipQueueDwell = "ship-queue";
        private float _shipQueueSince;
        private BlacksiteWorldLadder _worldLadder;
        private BlacksiteWorldLadderMotor _worldClimb;
        private Vector3 _worldLadderEntry;
        private float _worldLadderRetry;
        private int _worldLadderAskedDecision;
        private Vector3 _worldLadderFoot;
        private bool _worldLadderQueued;
        private bool _worldLadderQueueAdmitted;
        private bool _worldLadderFootAdmitted;
        private bool _worldLadderAtFoot;
        private bool _worldLadderRetryHeld;
        private const float WorldLadderMountRadius = 0.35f;
        private float _worldLadderNextWaitLogAt;
        private float _worldLadderWaitedFor;
        private float _worldLadderWaitSince;
        private float _worldLadderClimbStartedAt;
        private bool _worldLadderUp;
        private Func<bool> _worldLadderCanRetreat;
        private Func<Vector3, bool> _worldLadderSpaceFree;
        private const string LadderQueueDwell = "ladder-queue";
        private bool _captureAgentEnabled;
        private bool _captureUpdatePosition;
        private Vector3 _captureFloor;

        internal NavMeshAgent Agent => _agent;

        internal BlacksiteInteractionCoordinator Interactions => _interactionCoordinator;

        internal BlacksiteMotionOwner Motion => _motion;

        internal BlacksiteBodyWriter BodyWriter => _bodyWriter;

        /// <summary>
        /// Takes the later of the two timers: with _dwellUntil 10 and _patrolAlertUntil 12 the
        /// result is 12, so a shorter dwell never cuts a patrol alert short.
        /// </summary>
        internal float DwellUntil => Mathf.Max(_dwellUntil, _patrolAlertUntil);

        /// <summary>
        /// Strict comparison: once Time.time equals DwellUntil the dwell is over.
        /// </summary>
        internal bool InDwell => Time.time < DwellUntil;

        /// <summary>
        /// True during any dwell, or whenever a body writer other than the enum's default value is
        /// set.
        /// </summary>
        internal bool MotionHeld => InDwell || _bodyWriter != default(BlacksiteBodyWriter);

        /// <summary>
        /// Read straight from the motion owner; the navigator keeps no copy of its own.
        /// </summary>
        internal long RouteGeneration => _motion.RouteGeneration;

        internal void NoteDutyAttempt()
        {
            _motion.NoteDutyAttempt();
        }

        internal bool FollowingGroundRoute => _followingGroundRoute;

        /// <summary>
        /// Same test as InDwell, under the name used for world interactions.
        /// </summary>
        internal bool IsWorldInteractionHoldActive => InDwell;

        internal Vector3? IntendedGoal
        {
            // Prefers the last destination; the issued destination is used only when no last
            // destination is flagged, and null comes back when neither is.
            get
            {
                if (_hasLastDestination)
                {
                    return _lastDestination;
                }
                return _hasIssuedDestination ? _issuedDestination : (Vector3?)null;
            }
        }

        internal void PauseForStimulus()
        {
            // Dwells for the span FootstepCyclePointA, tagged with the reason "stimulus".
            Dwell(FootstepCyclePointA, "stimulus");
        }

        internal void InvalidateDestination(bool clearPosition)
        {
            // IntendedGoal checks this flag first, so clearing it hides the stored position even
            // when that position is left in place.
            _hasLastDestination = false;
            // Drops the motion owner's held request, releases the destination claim and forgets
            // the issued destination, so none of these outlives the destination.
            _motion.ForgetHeldRequest();
            ReleaseDestinationClaim();
            ForgetIssuedDestination();
            // Only when asked is the stored vector zeroed as well; otherwise the old coordinates
            // stay in the field, but the cleared flag keeps IntendedGoal from returning them.
            if (clearPosition)
            {
                _lastDestination = Vector3.zero;
            }
        }

        internal bool HasLastGoodPosition => _hasLastGoodNavPosition;

        internal Vector3 LastGoodPosition => _lastGoodNavPosition;

        /// <summary>
        /// True while the Crossing writer is active with no coupled payload, or when the
        /// interaction coordinator reports a committed traversal; a null coordinator counts as
        /// false.
        /// </summary>
        internal bool HasCommittedMotion =>
            (_bodyWriter == BlacksiteBodyWriter.Crossing && !_payloadCoupled)
            || (_interactionCoordinator?.IsCommittedTraversal ?? false);

        /// <summary>
        /// Combines committed motion, whether a destination is issued and whether the soldier
        /// stands at the route end, passing all three to the motion policy's RouteInForce.
        /// </summary>
        internal bool HasRoute =>
            BlacksiteMotionPolicy.RouteInForce(HasCommittedMotion, _hasIssuedDestination, StandsAtRouteEnd);
    }
}
