using System;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using TelviVia.Bootstrap;
using TelviVia.Escalations.BlacksiteRetrieval;

namespace TelviVia.Contracts.Payload
{
    // The cart's tuning, its per-instance state, and the NPC pusher's attach, leg and release:
    // a Blacksite soldier takes the handle, is given legs to haul along, and is let go with a
    // recorded cause that the objective manifest reads back.
    public partial class PayloadCartController : NetworkBehaviour
    {
        // ---------------------------------------------------------
        // Tuning
        // ---------------------------------------------------------

        /// <summary>No player or NPC: the replicated ids hold this when nobody is attached.</summary>
        private const ulong NoPlayer = ulong.MaxValue;
        /// <summary>The pusher stands this far from the cart root along its yaw, at the handle.</summary>
        private const float FollowDistance = 1.25f;
        /// <summary>The handle faces the cart, so the pusher's yaw is the cart's turned about.</summary>
        private const float FollowYawOffset = 180f;
        private const float MotionSkin = 0.02f;
        /// <summary>The smallest movement a sweep counts, and the floor for per-step divisions.</summary>
        private const float SweepMinimumMetres = 0.001f;
        private const float PusherCapsuleRadius = 0.35f;
        private const float PusherCapsuleTop = 1.8f;
        private const float CartTurnRateDegreesPerSecond = 90f;
        private const float RunawaySlopeAngle = 28f;
        private const float KillFallBelowLowestKnownY = 10f;
        private const int MaxRejectedKillZoneColliders = 256;
        private const float UnstickProbeMetres = 0.25f;
        private const float DriveCarrySpeed = 1f;
        private const float LostHandleGraceSeconds = 1.5f;
        private const float VisualScale = 1f;
        private const int UtilityItemSlot = 50;
        private const string HandleGrabChildName = "HandleGrab";
        private const string MagnetPointChildName = "MagnetPoint";

        /// <summary>The speed an NPC pusher hauls the cart forward at, in metres per second.</summary>
        internal const float NpcPushSpeed = 2.2f;
        private const float NpcReverseSpeed = 1.2f;
        private const float NpcPushSpeedMultiplier = 1.5f;
        private const float NpcUphillMinimumSpeedMultiplier = 0.6f;
        private const float NpcAttachDistance = 1f;
        private const float NpcLegGoalReach = 1f;
        private const float NpcPlanRunMetres = 1f;
        private const float NpcPlanTurnDegrees = 35f;
        private const float NpcPlanTurnCostMetresPerDegree = 0.02f;
        private const float NpcPlanDisplacedMetres = 0.75f;
        private const int NpcPlanCapacity = 16;
        private const int NpcSearchExpansions = 32;
        private const float NpcSearchDuplicateDegrees = 8f;
        private const float NpcRouteProbeMetres = 2f;
        private const float NpcRefusedGroundRadius = 1.2f;
        private const float NpcOperatorSettledSqrMetres = 0.04f;
        private const string NpcBlockedLogKey = "Payload.NpcBlocked";

        // ---------------------------------------------------------
        // Shared local state
        // ---------------------------------------------------------

        private static BoxCollider s_motionProbe;
        private static InputAction s_moveAction;
        private static InputAction s_viewToggleAction;
        private static bool s_payloadControlsTipShown;
        private static PayloadCartController s_pocketCart;
        private static PlayerControllerB s_pocketPlayer;
        private static GrabbableObject s_pocketItem;
        private static int s_pocketItemSlot = -1;
        private static bool s_pocketItemTwoHanded;
        private static bool s_pocketWaitLogged;

        // ---------------------------------------------------------
        // Instance state
        // ---------------------------------------------------------

        private bool _subscribed;
        private bool _deliveryStarted;
        private bool _deliveredStatusLit;
        private PayloadCartVisualJuice _visualJuice;
        private PayloadHandleInteractable _handleInteractable;
        private Transform _handleGrab;
        private Transform _magnetPoint;
        private Transform _leftGripAnchor;
        private Transform _rightGripAnchor;
        private PayloadKillZoneWatchdogState _killZone;
        private bool _killZoneFailed;
        private string _killZoneLedgeLoggedId;
        private float _nextKillZoneCheckAt;
        private float _nextRollingNoiseAt;

        // Player push.
        private float _attachTime;
        private bool _localPushActive;
        private PlayerControllerB _localPushPlayer;
        private bool _localPusherWasJumping;
        private bool _localBodyClaimed;
        private bool _releaseKeyDecisionLogged;
        private Vector3 _lastPushPosition;
        private bool _lastPushPositionValid;
        private float _savedMovementSpeed;
        private bool _movementSpeedSaved;
        private float _savedGrabDistance;
        private bool _grabDistanceSaved;
        private bool _bodyAnimatorSpeedSaved;
        private Animator _pushBodyAnimator;
        private bool _pushBodyAnimatorHasLocomotion;
        private PayloadPushBodyRig _pushBodyRig;
        private bool _pushPelvisFitWalking;
        private int _pushSettleLateUpdates;
        private float _smoothedForwardSpeed;
        private float _smoothedHorizontalSpeed;
        private float _nextDriveSendAt;
        private bool _viewTipApplied;
        private GrabbableObject _viewTipItem;
        private TextMeshProUGUI[] _viewTipLines;
        private string[] _savedViewTips;
        private bool _viewTipPlayerDead;
        private string _viewTipText;
        private string _viewTipToken;

        // Drive and motion.
        private bool _driveRequested;
        private float _driveForward;
        private float _driveSteer;
        private float _driveTargetSpeed;
        private float _driveTargetYaw;
        private float _driveTurnRate = CartTurnRateDegreesPerSecond;
        private float _driveCarrySpeed;
        private Vector3 _motionVelocity;
        private bool _motionGrounded;
        private bool _motionInitialized;
        private bool _motionLandingContact;
        private Collider _motionBlocker;
        private float _unstickCooldown;
        private float _unstickStalledFor;
        private float _unstickStalledReach;
        private float _unstickBestReach;
        private string _unstickPushRefusal;
        private string _unstickBackOutRefusal;
        private bool _unstickRefusalLogged;

        // Hop.
        private CartHopPhase _hopPhase;
        private float _hopSeconds;
        private bool _hopTakeoffCaptured;
        private float _hopRootTakeoffY;
        private float _hopPusherTakeoffY;
        private float _hopPusherY;
        private bool _hopPusherSampled;
        private float _hopPeakRise;
        private bool _hopOverheadLogged;
        private PlayerControllerB _ownerHopPlayer;
        private float _ownerHopRootTakeoffY;
        private float _ownerHopPusherTakeoffY;
        private float _ownerHopStartedAt;
        private bool _ownerHopRose;

        // Magnets.
        private IMagnetHost _magnetAttachHost;
        private Vector3 _magnetDockArm;
        private Quaternion _magnetDockRotation;
        private Vector3 _magnetDockPlate;
        private Vector3 _magnetDockStandoffPoint;
        private float _magnetDockSpeed;
        private float _magnetDockStalledFor;
        private float _magnetDockBestAngle;
        private float _magnetDockBestRemaining;
        private float _magnetDockRetryIn;
        private Vector3 _magnetPull;
        private float _magnetPullRemaining;
        private float _magnetPullSpeed;
        private bool _blacksiteCableHeld;
        private bool _blacksiteMagnetSeated;
        private Vector3 _blacksiteMagnetLocalPosition;
        private Quaternion _blacksiteMagnetLocalRotation;

        // NPC haul.
        private NpcHaulState _npcHaulState;
        private float _npcLostHandleFor;
        private float _npcWaitingFor;
        private Vector3 _npcProgressHandle;
        private bool _npcCoupled;
        private BlacksiteSoldierAI _npcCoupledActor;
        private NpcOperatorRefusal _npcOperatorRefusal;
        private BlacksiteStepFailure _npcOperatorStep;
        private Predicate<Collider> _npcOperatorIgnore;
        private bool _npcHasExecutedPose;
        private Vector3 _npcExecutedPose;
        private PayloadCartLeg _npcLeg;
        private bool _npcLegPublished;
        private Vector3 _npcLegDestination;
        private bool _npcLegDestinationOutside;
        private bool _npcHasPlan;
        private int _npcPlanAt;
        private int _npcPlanCount;
        private Vector3 _npcPlanGoal;
        private Vector3 _npcPlanTarget;
        private bool _npcPlanCorridor;
        private string _npcPlanRefusal;
        private bool _npcRouteComplete;
        private float _npcNodeStalledFor;
        private bool _npcSearching;
        private bool _npcSearchCorridor;
        private Vector3 _npcSearchTarget;
        private Vector3 _npcSearchGoal;
        private int _npcSearchCount;
        private int _npcSearchExpanded;
        private int _npcSearchBest;
        private int _npcSearchBudget;
        private float _npcSearchRootEstimate;
        private PayloadCartMotionMath.ManoeuvreProbe _npcPlanProbe;
        private bool _npcProbeHasChain;
        private Vector3 _npcProbeChain;
        private float _npcProbeChainYaw;
        private PayloadCartMotionMath.WheelContacts _npcProbeChainWheels;
        private Vector3 _npcProbeBase;
        private float _npcProbeBaseYaw;
        private PayloadCartMotionMath.WheelContacts _npcProbeBaseWheels;
        private bool _npcHasPoseOrigin;
        private Vector3 _npcPoseOrigin;
        private PayloadCartMotionMath.WheelContacts _npcPoseOriginWheels;
        private float _npcPoseResultY;
        private string _npcPoseRefusal;
        private Vector3 _npcRefusedGround;
        private float _npcRefusedRadius;
        private int _npcRefusedWaypointCount;
        private int _npcRefusedWaypointNext;
        private float _npcCorridorSide;
        private PayloadPushBodyRig _npcRig;
        private BlacksiteSoldierAI _npcPoseActor;
        private bool _npcPoseHasPosition;
        private Vector3 _npcPosePosition;
        private float _npcPoseSpeed;
        private bool _npcPoseWalking;

        // ---------------------------------------------------------
        // NPC pusher
        // ---------------------------------------------------------

        internal bool IsNpcAttached => _npcPusher.Value != NoPlayer;

        /// <summary>Where an NPC pusher takes hold: the same handle point a player drives from.</summary>
        internal Vector3 NpcHandlePosition => DriverHandlePosition;

        /// <summary>Why the cart let its last NPC pusher go.</summary>
        internal BlacksiteReleaseCause LastNpcReleaseCause { get; private set; }

        /// <summary>Whether the cart had proved its route when it let go; null before any release.</summary>
        internal bool? LastNpcReleaseProven { get; private set; }

        /// <summary>What blocked the cart at its last release, when something did.</summary>
        internal PayloadCartBlocker LastNpcReleaseBlocker { get; private set; }

        /// <summary>
        /// The refusal of a haul that cannot prove a route to its goal at all; null while a plan
        /// exists, a search runs, or only a local pose was refused.
        /// </summary>
        internal string NpcPlanRefusal =>
            IsNpcAttached && !_npcHasPlan && !_npcSearching && !_npcRouteComplete && _npcHaulState == NpcHaulState.Blocked
                ? _npcPlanRefusal
                : null;

        private string NpcPoseRefusalDetail => _npcPoseRefusal == null
            ? "none"
            : _motionBlocker != null ? _npcPoseRefusal + ":" + _motionBlocker.name : _npcPoseRefusal;

        private PayloadCartMotionMath.ManoeuvreProbe NpcPlanProbe => _npcPlanProbe ??= NpcPlanProbeServer;

        /// <summary>The operator's steps ignore the cart itself and the operator's own body.</summary>
        private Predicate<Collider> NpcOperatorIgnore => _npcOperatorIgnore ??= collider =>
            collider != null
            && (collider.transform.IsChildOf(transform)
                || (_npcCoupledActor != null && collider.transform.IsChildOf(_npcCoupledActor.transform)));

        internal bool IsPushedBy(BlacksiteSoldierAI actor)
        {
            return actor != null && actor.IsSpawned && IsNpcAttached && _npcPusher.Value == actor.NetworkObjectId;
        }

        internal bool IsWithinNpcAttachDistance(Vector3 position)
        {
            return Vector3.ProjectOnPlane(position - NpcHandlePosition, Vector3.up).magnitude <= NpcAttachDistance;
        }

        /// <summary>True while this carrier still holds the cart; a false answer is a release.</summary>
        internal bool TryFollowNpcServer(BlacksiteSoldierAI carrier)
        {
            return IsServer && IsPushedBy(carrier) && !carrier.isEnemyDead;
        }

        /// <summary>The carrier stands at the goal of the cart's current leg.</summary>
        internal bool NpcAtLegGoal(BlacksiteSoldierAI carrier)
        {
            return carrier != null
                && _npcLeg.Exists
                && Vector3.ProjectOnPlane(_npcLeg.Goal - carrier.transform.position, Vector3.up).magnitude <= NpcLegGoalReach;
        }

        /// <summary>
        /// Server: a soldier at the handle takes the free cart. Refused while a player pushes it,
        /// another soldier holds it, a magnet has it, or the haul is over.
        /// </summary>
        internal bool TryAttachNpcServer(BlacksiteSoldierAI carrier)
        {
            if (!IsServer || carrier == null || carrier.isEnemyDead || !carrier.IsSpawned)
            {
                return false;
            }

            if (IsPushedBy(carrier))
            {
                return true;
            }

            if (IsAttached || IsNpcAttached || _deliveryStarted || IsDelivered || IsFailed
                || _magnetAttachHost != null || _blacksiteCableHeld
                || !IsWithinNpcAttachDistance(carrier.transform.position))
            {
                return false;
            }

            _npcPusher.Value = carrier.NetworkObjectId;
            _npcPusherMember = carrier.MemberIndex;
            _npcLostHandleFor = 0f;
            _npcWaitingFor = 0f;
            _npcHaulState = NpcHaulState.Idle;
            _npcProgressHandle = NpcHandlePosition;
            DropNpcPlan();
            ResetNpcPoseWalking();
            NoteNpcProgressServer(carrier);
            BlacksiteDiagnostics.Log("Cargo", $"member={_npcPusherMember}, took the cart handle at {BlacksiteDiagnosticFormat.V(transform.position)}");
            return true;
        }

        /// <summary>
        /// Server: lets the NPC pusher go, recording why, whether the route was proven and what
        /// blocked the cart; the coupling, plan and refused ground are all dropped.
        /// </summary>
        internal void ReleaseNpcPusherServer(BlacksiteReleaseCause cause, PayloadCartBlocker blocker = default)
        {
            if (!IsServer || !IsNpcAttached)
            {
                return;
            }

            LastNpcReleaseCause = cause;
            LastNpcReleaseProven = _npcRouteComplete;
            LastNpcReleaseBlocker = blocker;
            BlacksiteDiagnostics.Log("Cargo", $"member={_npcPusherMember}, released the cart, cause={cause}, blocker={blocker}");

            EndNpcCouplingServer(_npcCoupledActor);
            _npcPusher.Value = NoPlayer;
            _npcPusherMember = -1;
            _npcHaulState = NpcHaulState.Idle;
            _npcOperatorRefusal = NpcOperatorRefusal.None;
            _driveRequested = false;
            _driveTargetSpeed = 0f;
            DropNpcPlan();
            ForgetNpcCoupledGeometry();
            ResetNpcPoseWalking();
            NpcSlopeSpeedScale = 1f;
        }

        /// <summary>
        /// Server: the leg toward a destination. On the cart's own side it runs straight to the
        /// destination; otherwise it runs to the entrance on this side (the main entrance when
        /// there is one), ordered by the destination beyond it.
        /// </summary>
        internal PayloadCartLeg PublishNpcLegServer(Vector3 destination, bool destinationOutside)
        {
            _npcLegDestination = destination;
            _npcLegDestinationOutside = destinationOutside;
            _npcLegPublished = true;

            bool cartOutside = _outside.Value;
            if (cartOutside == destinationOutside)
            {
                _npcLeg = new PayloadCartLeg(cartOutside, null, destination, destination);
                return _npcLeg;
            }

            EntranceTeleport best = null;
            float bestDistance = float.MaxValue;
            foreach (EntranceTeleport entrance in FindObjectsOfType<EntranceTeleport>())
            {
                // An outdoor cart walks to a door into the building, an indoor one to a way out.
                if (entrance == null || entrance.isEntranceToBuilding != cartOutside)
                {
                    continue;
                }

                float distance = entrance.entranceId == 0
                    ? -1f
                    : Vector3.Distance(entrance.transform.position, transform.position);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = entrance;
                }
            }

            _npcLeg = best != null
                ? new PayloadCartLeg(cartOutside, best, best.transform.position, destination)
                : default;
            return _npcLeg;
        }

        /// <summary>Drops the committed segment and any running search.</summary>
        private void DropNpcPlan(string reason = null)
        {
            if (reason != null && (_npcHasPlan || _npcSearching) && BlacksiteDiagnostics.Enabled)
            {
                BlacksiteDiagnostics.Log("Cargo", $"member={_npcPusherMember}, plan dropped ({reason})");
            }

            _npcHasPlan = false;
            _npcPlanAt = 0;
            _npcPlanCount = 0;
            _npcSearching = false;
            _npcSearchCount = 0;
            _npcSearchExpanded = 0;
            _npcSearchBest = 0;
            _npcNodeStalledFor = 0f;
        }

        /// <summary>Forgets refused ground, refused corridor waypoints and the corridor side.</summary>
        private void ForgetNpcCoupledGeometry()
        {
            _npcRefusedUntil = float.NegativeInfinity;
            _npcRefusedRadius = 0f;
            _npcRefusedWaypointCount = 0;
            _npcRefusedWaypointNext = 0;
            _npcCorridorSide = 0f;
        }

        /// <summary>Reports haul progress to the mission's motion ledger, which cannot see a held cart move.</summary>
        private void NoteNpcProgressServer(BlacksiteSoldierAI actor)
        {
            if (actor != null && actor.TryGetMission(out BlacksiteRetrievalMissionController mission) && mission != null)
            {
                mission.SquadDirector?.Ledger?.NoteProgress(actor);
            }
        }

        /// <summary>How far, on the level, the operator stands from the handle.</summary>
        private float NpcOperatorReach(BlacksiteSoldierAI actor)
        {
            return actor != null
                ? Vector3.ProjectOnPlane(NpcHandlePosition - actor.transform.position, Vector3.up).magnitude
                : float.PositiveInfinity;
        }
    }
}
