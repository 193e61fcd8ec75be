/*
 * Drives a networked transport ship through inbound flight, touchdown, boarding and departure, or,
 * for hover landings, a station it can leave and later return to for pickup. The server owns the
 * NetworkVariables here and advances them mostly in Update's server branch and
 * TickRendezvousServer. Every peer reads them back each frame to pose doors, lockers, thrusters,
 * audio, hull visibility, the rappel cable, seated passengers and the crate. Crate cable trips,
 * hook lifts and squad members on the rope all compete for one lane, the Ladder queue, keyed by
 * network object id. OnNetworkSpawn arms a staged setup that Update runs one stage per frame, and
 * the flight logic waits until InitializeServer has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using GameNetcodeStuff;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using TelviVia.Contracts.ContractList;
using TelviVia.Contracts.Payload;
using TelviVia.Contracts.ShadowRaid;
using TelviVia.Escalations._Shared;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

namespace TelviVia.Escalations.BlacksiteRetrieval;

/// <summary>
/// The IMagnetHost members (LeverOn, MagnetPoint, OutwardSide, Reach, DockPose) sit near the end of
/// the class, beside the lever RPC and the station magnet helpers.
/// </summary>
internal sealed class BlacksiteShipController : NetworkBehaviour, IMagnetHost
{
    /// <summary>
    /// Stores a BlacksiteShipPhase as a byte so it can travel as a NetworkVariable. Only the server
    /// writes it, and Phase casts it back for every reader on every peer.
    /// </summary>
    private readonly NetworkVariable<byte> _phase = new(writePerm: NetworkVariableWritePermission.Server);

    /// <summary>
    /// The replicated ramp state. ApplyDoors turns it into the door animator's Closed bool and the
    /// door nav obstacle, and ApplyAudio plays the open or close cue when it changes.
    /// </summary>
    private readonly NetworkVariable<bool> _doorOpen = new(writePerm: NetworkVariableWritePermission.Server);

    /// <summary>
    /// Bitmask of open lockers, where bit i is locker i. UseDoorServerRpc flips one bit with XOR.
    /// ApplyDoors and ApplyAudio compare bits to drive the animators and the per-locker cues.
    /// </summary>
    private readonly NetworkVariable<byte> _lockerDoors = new(writePerm: NetworkVariableWritePermission.Server);

    /// <summary>
    /// Drive level from 0 to 1 for the flames, thruster lights and thruster loop volume. It starts
    /// at 1, drops to 0 on a ground touchdown or 0.35 while hovering, and ramps back up on
    /// departure.
    /// </summary>
    private readonly NetworkVariable<float> _thrust = new(1f, writePerm: NetworkVariableWritePermission.Server);

    /// <summary>
    /// Server time at which a departing hull stops rendering; 0 means it has not been set.
    /// HullHidden compares it against CargoNow, so every peer hides the hull at the same moment.
    /// </summary>
    private readonly NetworkVariable<double> _departureHideAt = new(writePerm: NetworkVariableWritePermission.Server);

    /// <summary>
    /// True when the plan is a hover deployment. In hover mode personnel and cargo use the rappel
    /// cable instead of a ladder, and many branches below switch on this flag through IsHovering.
    /// </summary>
    private readonly NetworkVariable<bool> _hoverDeployment = new(writePerm: NetworkVariableWritePermission.Server);

    /// <summary>
    /// Default vertical offset published to clients, so that Access and the drop geometry agree on
    /// every peer; WriteAccessServer overwrites it from the plan.
    /// </summary>
    private readonly NetworkVariable<float> _footToDeck = new(
        3.875485f,
        writePerm: NetworkVariableWritePermission.Server);

    /// <summary>
    /// Ship-local point where the drop from the deck lands. Its default y equals minus the default
    /// _footToDeck, and Access derives DropHeight from it.
    /// </summary>
    private readonly NetworkVariable<Vector3> _dropLandingLocal = new(
        new Vector3(0f, -3.875485f, 12.65f),
        writePerm: NetworkVariableWritePermission.Server);

    /// <summary>
    /// Ladder mount and top points are stored in ship-local space and turned into world points on
    /// each read, so they follow the ship as it moves.
    /// </summary>
    private readonly NetworkVariable<Vector3> _ladderMountLocal = new(
        writePerm: NetworkVariableWritePermission.Server);

    private readonly NetworkVariable<Vector3> _ladderTopLocal = new(
        writePerm: NetworkVariableWritePermission.Server);

    /// <summary>
    /// Holds 255 to mean "no ladder". Access maps 255 to -1 and WriteAccessServer maps any negative
    /// index back to 255.
    /// </summary>
    private readonly NetworkVariable<byte> _ladderIndex = new(
        255,
        writePerm: NetworkVariableWritePermission.Server);

    /// <summary>
    /// The magnet toggle state. LeverOn only reports it as on while the ship is grounded and not
    /// hovering.
    /// </summary>
    private readonly NetworkVariable<bool> _magnetLever = new(
        writePerm: NetworkVariableWritePermission.Server);

    /// <summary>
    /// Per-member exit points proven on the moon. EgressPosition clamps a member index into this
    /// array.
    /// </summary>
    private Vector3[] _egressPositions;

    /// <summary>
    /// Ground waypoints from the landing plan, held locally rather than replicated. Only the server
    /// paths that seal or prove access assign it, so other peers read null.
    /// </summary>
    private Vector3[] _groundRoute;

    /// <summary>
    /// Entrance and member count saved by SealAccessServer. The member count lets the relanding
    /// proof rerun with the same squad size, and the entrance is passed to the cargo lane
    /// reservation.
    /// </summary>
    private Vector3 _accessEntrance;

    private int _accessMembers;

    /// <summary>
    /// Landing plan handed over by InitializeServer; SealAccessServer later publishes its access,
    /// exit and egress data.
    /// </summary>
    private BlacksiteLandingPlan _plan;

    /// <summary>
    /// Single-occupant queue shared by squad members on the ladder or rope, the cargo crate and the
    /// cable hook. Each of them requests or releases it under its network object id.
    /// </summary>
    internal readonly BlacksitePassageQueue Ladder = BlacksitePassageQueue.ShipLadder();

    /// <summary>
    /// Carving obstacles that are created disabled. ApplyDoors enables them only while the ship
    /// sits on the ground without hovering.
    /// </summary>
    private readonly List<NavMeshObstacle> _hullObstacles = new();

    private readonly List<ContractAudioPropagation> _lockerPropagation = new();

    /// <summary>
    /// Last frame's pose. LateUpdate uses it to carry the local player along when the ship moves
    /// beneath them.
    /// </summary>
    private Vector3 _previousShipPosition;

    /// <summary>
    /// Target touchdown pose and altitude. The flight corridor, the landed drop point and the
    /// station magnet are all computed against this pose rather than the live transform.
    /// </summary>
    private Vector3 _landingPosition;

    private float _landingAltitude;

    private Quaternion _previousShipRotation;

    private Quaternion _landingRotation;

    /// <summary>
    /// Start time and length of the current timed flight (inbound, returning or leaving the
    /// station), measured in local Time.time. Departure uses _departureAt on server time instead.
    /// </summary>
    private float _began;

    private float _duration;

    /// <summary>
    /// Time of the last accepted door or locker command. It rate-limits the RPC to one command
    /// every 0.35 s, and EnsureAccessServer leaves the ramp alone for 4 s after a player uses it.
    /// </summary>
    private float _lastDoorUse;

    private float _boardAt;

    /// <summary>
    /// Server-clock start of the departure, so the departure progress and _departureHideAt share
    /// one timebase.
    /// </summary>
    private double _departureAt;

    private Animator _door;

    /// <summary>
    /// Last door state that ApplyDoors consumed. Because ApplyAudio runs before ApplyDoors in
    /// Update, a mismatch seen in ApplyAudio means the door changed since the last frame, and
    /// exactly one cue plays.
    /// </summary>
    private bool _visualDoorOpen;

    /// <summary>
    /// Set once, 1.5 s after a touchdown, when the landing has been announced. Cargo lowering,
    /// rope-foot checks and station leaving all wait for it.
    /// </summary>
    private bool _deploymentNotified;

    private float _landedAt;

    /// <summary>
    /// Time the visual door state last flipped. The door obstacle stays carved for one second after
    /// the ramp opens.
    /// </summary>
    private float _doorChangedAt;

    private readonly List<NavMeshLinkInstance> _links = new();

    /// <summary>
    /// One player ladder trigger per ladder index. ApplyPlayerLadders enables only the one that
    /// matches Access.LadderIndex.
    /// </summary>
    private readonly InteractTrigger[] _playerLadders = new InteractTrigger[2];

    private NavMeshObstacle _doorObstacle;

    private Animator[] _lockers;

    private Renderer[] _flames;

    private Light[] _thrusterLights;

    private AudioSource[] _thrusterAudio;

    private AudioSource _flightAudio;

    private AudioSource _doorAudio;

    /// <summary>
    /// Phase and locker mask that have already been voiced. ApplyAudio plays a one-shot only when
    /// the live value differs from these.
    /// </summary>
    private BlacksiteShipPhase _audiblePhase;

    private byte _audibleLockers;

    /// <summary>
    /// Stays false until ApplyAudio has run once with a flight source, so the first frame does not
    /// replay door, locker or landing cues for states that already existed.
    /// </summary>
    private bool _audioInitialized;

    private AudioClip _arriveClip;

    private AudioClip _departClip;

    private AudioClip _landClip;

    private AudioClip _doorOpenClip;

    private AudioClip _doorCloseClip;

    private AudioSource[] _lockerAudio;

    private AudioClip[] _lockerOpenClips;

    private AudioClip[] _lockerCloseClips;

    private BoxCollider _cargoBounds;

    private BlacksiteRetrievalMissionController _mission;

    private NavMeshDataInstance _navigation;

    private NavMeshData _navigationData;

    /// <summary>
    /// Async nav-mesh bake started at the end of the inbound flight. The touchdown waits for it
    /// unless ForceArrivalServer declares it ready.
    /// </summary>
    private AsyncOperation _navigationBuild;

    private BlacksiteDeckBake _deckBake;

    private float _bakeBegan;

    /// <summary>
    /// True only when ConnectAccessLinks produced links beyond the drop link while a ladder was
    /// requested.
    /// </summary>
    private bool _ladderLinked;

    private Transform _magnetPoint;

    private Transform _magnetLeverTransform;

    private InteractTrigger _magnetLeverTrigger;

    /// <summary>
    /// Scratch list reused by BoardingSlot so each call avoids a new allocation.
    /// </summary>
    private readonly List<Vector3> _boardedPositions = new();

    internal const string CargoDeckName = "BlacksiteCargoDeck";

    /// <summary>
    /// Local offset of the cargo deck child that EnsureCargoDeck creates under the ship.
    /// </summary>
    internal static readonly Vector3 CargoDeckLocal = new(-1.9f, -0.04f, -2.906f);

    /// <summary>
    /// Binds the ladder queue to the mission broker. It does nothing off the server or without a
    /// mission, and the cargo lane and hook code call it before every verdict request.
    /// </summary>
    internal void BindAccessQueues()
    {
        if (_mission == null ||
            !_mission.IsServer)
        {
            return;
        }

        Ladder.BindShipLadder(_mission.Blackboard.Broker);
    }

    internal Vector3 ExitPosition { get; private set; }

    /// <summary>
    /// Gives each member its own proven exit point. It falls back to ExitPosition when no egress
    /// list exists.
    /// </summary>
    internal Vector3 EgressPosition(int member)
    {
        if (_egressPositions == null ||
            _egressPositions.Length == 0)
        {
            return ExitPosition;
        }

        // The index is clamped: with 3 egress points, member 5 gets index 2 and member -1 gets
        // index 0, so extra members share the last point.
        return _egressPositions[Mathf.Clamp(member, 0, _egressPositions.Length - 1)];
    }

    internal bool AccessValidated { get; private set; }

    internal bool PassageProven { get; private set; }

    internal int AccessGeneration { get; private set; }

    /// <summary>
    /// Publishes the access that was planned for this landing. It relies on InitializeServer having
    /// stored _plan first; otherwise it writes the default plan.
    /// </summary>
    internal void SealAccessServer(Vector3 entrance, int members)
    {
        if (!IsServer)
        {
            return;
        }

        _accessEntrance = entrance;
        _accessMembers = members;
        // Writes the replicated access fields first so that ConnectAccessLinks reads the new drop
        // and ladder points through DropLandingPosition and LadderMountPosition.
        WriteAccessServer(_plan.Access, FootToDeck);
        ConnectAccessLinks(true);
        ExitPosition = _plan.Exit;
        _egressPositions = _plan.Egress;
        _groundRoute = _plan.Access.GroundRoute;
        PassageProven = true;
        AccessValidated = true;
        // Counts seals, so each successful seal yields a distinct value.
        AccessGeneration++;
        // A zero rendezvous counts as unset, so only the first seal seeds it from the plan's exit;
        // later seals keep the existing rendezvous.
        if (_rendezvous.Value == Vector3.zero)
        {
            _rendezvous.Value = _plan.Exit;
        }

        if (!BlacksiteDiagnostics.Enabled)
        {
            return;
        }

        // With no StartOfRound, -1 selects every layer for the diagnostic probes.
        int mask = StartOfRound.Instance != null
            ? StartOfRound.Instance.collidersAndRoomMaskAndDefault
            : -1;
        string lip = BlacksiteShipNavigation.TryLipEnds(transform, mask, out Vector3 top, out Vector3 landing, out _)
            ? BlacksiteShipNavigation.LipNavGap(top, landing).ToString("0.000") + "m"
            : "none";
        // The ladder leg is probed only on a ground landing whose plan has a ladder; otherwise the
        // log reports "none".
        string drop = !_plan.Hover && _plan.Access.HasLadder
            ? BlacksiteShipNavigation.TryLadderLeg(transform, _plan.Access, mask, out string detail)
                ? "complete"
                : "partial reason=" + detail
            : "none";
        BlacksiteDiagnostics.Log(
            "ShipAccess",
            $"touchdown plan=sealed mode={(_plan.Hover ? "hover" : "ground")} "
            + $"drop={_plan.Access.DropHeight:0.00}m ladder={_plan.Access.LadderSide} "
            + $"exit={_plan.Exit} lipNavGap={lip} liveLeg={drop}");
    }

    /// <summary>
    /// Re-proves personnel access from the ship's current pose. A hover landing uses rappel
    /// geometry. A ground landing needs floor support within 0.1 m of the ship's height and then a
    /// deck, drop and ladder route. Any failure returns a reason and leaves the published access
    /// unchanged.
    /// </summary>
    private bool TryProvePassageServer(
        int members,
        Transform ignoredCargo,
        int mask,
        out BlacksiteLandingAccess access,
        out Vector3 outside,
        out string reason)
    {
        access = default;
        outside = default;
        if (IsHovering)
        {
            if (!BlacksiteRappelGeometry.TryAccess(
                transform.position,
                transform.rotation,
                mask,
                FootToDeck,
                members,
                out access,
                out outside,
                out reason,
                transform,
                ignoredCargo))
            {
                reason = "final hover access: " + reason;
                return false;
            }
        }
        else if (!BlacksiteLandingGeometry.TrySupport(
            transform.position,
            transform.rotation,
            mask,
            FootToDeck,
            out Vector3 support,
            out reason,
            transform,
            ignoredCargo)
            || Mathf.Abs(support.y - transform.position.y) > 0.1f)
        {
            return false;
        }
        else if (!BlacksiteBoardingGeometry.TryAccess(
            transform.position,
            transform.rotation,
            mask,
            FootToDeck,
            out access,
            out outside,
            out reason,
            transform,
            members))
        {
            reason = "final deck/drop/ladder route unavailable: " + reason;
            return false;
        }

        // The probes do not carry the ground route or altitude, so the current ones are copied in
        // before the access is written.
        access.GroundRoute = _groundRoute;
        access.Altitude = _landingAltitude;
        // Saved before the write, because route validation runs against the live links and the
        // replicated access, and both must be rolled back if it fails.
        BlacksiteLandingAccess previous = Access;
        WriteAccessServer(access, FootToDeck);
        ConnectAccessLinks(true);
        // The candidate access is published and linked before validation, so the route check sees
        // the same nav links that agents would use.
        if (!BlacksiteShipNavigation.ValidatePassageRoutes(
            transform,
            access,
            outside,
            members,
            mask,
            out Vector3[] egress,
            out _,
            out reason))
        {
            // Failure restores the previous access and rebuilds its links, so a failed relanding
            // proof leaves the earlier working access in place.
            WriteAccessServer(previous, FootToDeck);
            ConnectAccessLinks(true);
            reason = "final deck/drop/ladder route unavailable: " + reason;
            return false;
        }

        _egressPositions = egress;
        ExitPosition = outside;
        return true;
    }

    /// <summary>
    /// Runs only when the ship touches down again after returning. It reuses the squad size saved
    /// at the seal and ignores the crate's own colliders. When diagnostics are on, it logs how the
    /// ladder mount relates to the nav mesh and the walk path from the exit.
    /// </summary>
    private void ProveRelandingServer()
    {
        int mask = StartOfRound.Instance != null
            ? StartOfRound.Instance.collidersAndRoomMaskAndDefault
            : -1;
        var cargoContainer = CargoContainer;
        bool accepted = TryProvePassageServer(
            _accessMembers,
            cargoContainer != null ? cargoContainer.transform : null,
            mask,
            out _,
            out _,
            out string reason);
        if (!BlacksiteDiagnostics.Enabled)
        {
            return;
        }

        Vector3 mount = LadderMountPosition;
        string navDistance = NavMesh.SamplePosition(mount, out var navHit, 0.25f, -9)
            ? Vector3.Distance(mount, navHit.position).ToString("0.00") + "m"
            : "none";
        var actor = BlacksiteTraveller.Soldier(false, -1);
        // The reachability reason carries a leading "path:" tag, which is stripped for the log.
        string walkable = BlacksiteReachability.Walk(actor, ExitPosition, mount).PathReason
            .Substring("path:".Length);
        BlacksiteDiagnostics.Log(
            "ShipAccess",
            $"relanding result={(accepted ? "validated" : "failed")}, reason={(accepted ? "none" : reason)}"
            + $", linkStart={BlacksiteDiagnosticFormat.V(mount)}, walkableNav={navDistance}"
            + $", ladderLink={_ladderLinked}, path={walkable}, from={BlacksiteDiagnosticFormat.V(ExitPosition)}");
    }

    /// <summary>
    /// Follows the sealed ground route. It yields nothing until access is validated and a route
    /// exists, so callers must have a fallback before the seal.
    /// </summary>
    internal bool TryGroundRouteWaypoint(
        Vector3 current,
        Vector3 destination,
        bool outbound,
        float advanceRadius,
        out Vector3 waypoint,
        out bool isLast)
    {
        waypoint = default;
        isLast = false;
        return AccessValidated &&
               _groundRoute != null &&
               BlacksiteGroundRouteFollower.TryWaypoint(
                   _groundRoute, current, destination, outbound, advanceRadius, out waypoint, out isLast);
    }

    /// <summary>
    /// When the goal lies across the corridor, the final ground waypoint replaces the destination;
    /// otherwise the destination is returned unchanged.
    /// </summary>
    internal Vector3 CorridorGoal(Vector3 destination, bool goalAcross)
    {
        if (!goalAcross
            || _groundRoute == null
            || _groundRoute.Length == 0)
        {
            return destination;
        }

        return _groundRoute[^1];
    }

    internal bool TryUpcomingWorldLadder(
        Vector3 current,
        bool outbound,
        int mask,
        out BlacksiteWorldLadder ladder,
        out Vector3[] points)
        => BlacksiteLandingApproach.TryUpcomingLadder(
            _groundRoute, current, outbound, mask, out ladder, out points);

    /// <summary>
    /// Tests the point in ship-local space against the current replicated access, so it works on
    /// any peer.
    /// </summary>
    internal bool WithinPassage(Vector3 point)
    {
        var local = transform.InverseTransformPoint(point);
        var access = Access;
        return BlacksiteBoardingGeometry.WithinPassage(local, in access);
    }

    internal bool OnDeck(Vector3 point)
    {
        return BlacksiteBoardingGeometry.OnDeck(
            transform.InverseTransformPoint(point));
    }

    /// <summary>
    /// A point counts as aboard if it is inside the cargo bounds or on the deck.
    /// </summary>
    internal bool Aboard(Vector3 point)
    {
        return ContainsCargo(point) || OnDeck(point);
    }

    /// <summary>
    /// Rebuilt from the NetworkVariables on every read, so every property built on it reflects the
    /// latest replicated values. DropHeight is the deck lip height minus the drop landing y. With
    /// the default drop y of -3.875485 it comes to Lip.y + 3.875485.
    /// </summary>
    internal BlacksiteLandingAccess Access => new()
    {
        GroundRoute = _groundRoute,
        Hover = _hoverDeployment.Value,
        DropLandingLocal = _dropLandingLocal.Value,
        LadderMountLocal = _ladderMountLocal.Value,
        LadderTopLocal = _ladderTopLocal.Value,
        LadderIndex = _ladderIndex.Value == 255 ? -1 : _ladderIndex.Value,
        FootToDeck = _footToDeck.Value,
        DropHeight = BlacksiteBoardingGeometry.Lip.y - _dropLandingLocal.Value.y,
        Altitude = _landingAltitude,
    };

    internal float FootToDeck => _footToDeck.Value;

    /// <summary>
    /// Each read builds a complete Access value.
    /// </summary>
    internal bool HasLadder => Access.HasLadder;

    internal bool IsHovering => _hoverDeployment.Value;

    internal bool SquadOnMoon => PassageProven;

    internal Vector3 DropLandingPosition =>
        transform.TransformPoint(_dropLandingLocal.Value);

    internal Vector3 LadderMountPosition =>
        transform.TransformPoint(_ladderMountLocal.Value);

    internal Vector3 LadderTopPosition =>
        transform.TransformPoint(_ladderTopLocal.Value);

    /// <summary>
    /// Maps the drop point through the stored landing pose rather than the live transform, so it
    /// names the touchdown drop point even while the ship is still flying in.
    /// </summary>
    internal Vector3 LandedDropLandingPosition =>
        Matrix4x4.TRS(_landingPosition, _landingRotation, transform.lossyScale)
            .MultiplyPoint3x4(_dropLandingLocal.Value);

    /// <summary>
    /// Once grounded, boarding starts at the ladder mount; before that, it starts at the drop point
    /// the ship will have after landing.
    /// </summary>
    internal Vector3 BoardingLinkStart =>
        IsGrounded ? LadderMountPosition
            : LandedDropLandingPosition;

    /// <summary>
    /// Gives the ladder link's two ends only when grounded with a ladder. The top end prefers a
    /// sampled point and otherwise uses the raw transformed ladder top.
    /// </summary>
    internal bool TryBoardingLinkEnds(out Vector3 start, out Vector3 end)
    {
        start = end = default;
        if (!IsGrounded || !HasLadder)
        {
            return false;
        }

        start = LadderMountPosition;
        if (!BlacksiteShipNavigation.TrySampleLadderTop(
                transform, _ladderTopLocal.Value, out end))
        {
            end = LadderTopPosition;
        }

        return true;
    }

    /// <summary>
    /// A point 4 m ahead of the drop landing, along the ship's forward axis. It is snapped to floor
    /// nav within 0.6 m if possible, and otherwise the unsnapped point is returned.
    /// </summary>
    internal Vector3 CartStagingPosition
    {
        get
        {
            var target = DropLandingPosition + transform.forward * 4f;
            int mask = StartOfRound.Instance != null
                ? StartOfRound.Instance.collidersAndRoomMaskAndDefault
                : -1;
            return BlacksiteLandingGeometry.TryFloorNav(target, mask, out var floor, 0.6f)
                ? floor
                : target;
        }
    }

    private void ApplyBoarding()
    {
        BlacksiteBoardingGeometry.Apply(transform);
    }

    /// <summary>
    /// Copies an access into the replicated fields. A null ground route keeps the route already
    /// held, and a negative ladder index is stored as the 255 sentinel.
    /// </summary>
    private void WriteAccessServer(in BlacksiteLandingAccess access, float footToDeck)
    {
        if (access.GroundRoute != null)
        {
            _groundRoute = access.GroundRoute;
        }

        _hoverDeployment.Value = access.Hover;
        _footToDeck.Value = footToDeck;
        _dropLandingLocal.Value = access.DropLandingLocal;
        _ladderMountLocal.Value = access.LadderMountLocal;
        _ladderTopLocal.Value = access.LadderTopLocal;
        _ladderIndex.Value =
            access.LadderIndex >= 0 ? (byte)access.LadderIndex : (byte)255;
    }

    internal Vector3 LandingPosition => _landingPosition;

    internal Quaternion LandingRotation => _landingRotation;

    internal BlacksiteShipPhase Phase => (BlacksiteShipPhase)_phase.Value;

    internal bool DoorsOpen => _doorOpen.Value;

    /// <summary>
    /// Landed and Boarding both count as on the ground; every other phase is airborne or away.
    /// </summary>
    internal bool IsGrounded => Phase is BlacksiteShipPhase.Landed or BlacksiteShipPhase.Boarding;

    internal bool IsDeparting => Phase is BlacksiteShipPhase.Departing or BlacksiteShipPhase.Departed;

    /// <summary>
    /// Both points are looked up by child name on every read.
    /// </summary>
    internal Vector3 BoardingPosition => transform.Find("BoardingPoint").position;

    internal Vector3 ApproachPosition => transform.Find("DoorApproach").position;

    /// <summary>
    /// Chooses where a recovered item rests aboard. An item currently on the cable hook follows the
    /// hook anchor (payloads never do). Otherwise the anchor depends on the kind: survey items wrap
    /// over 4 drone slots and generic items over 8 cargo slots. Example: a generic item in slot 10
    /// goes to CargoSlot2.
    /// </summary>
    internal Transform CargoAnchor(int slot, BlacksiteObjectiveKind kind)
    {
        if (HookCarries(slot, kind))
        {
            return CableHookAnchor;
        }

        string name = kind switch
        {
            BlacksiteObjectiveKind.Payload => "CartStorage",
            BlacksiteObjectiveKind.Apparatus => "ApparatusSlot",
            BlacksiteObjectiveKind.Survey => "DroneSlot" + (slot % 4),
            _ => "CargoSlot" + (slot % 8),
        };
        return transform.Find(name);
    }

    /// <summary>
    /// Finds or creates the cargo deck child, so repeated calls return the same transform. A null
    /// ship yields null.
    /// </summary>
    internal static Transform EnsureCargoDeck(Transform ship)
    {
        if (ship == null)
        {
            return null;
        }

        var existing = ship.Find(CargoDeckName);
        if (existing != null)
        {
            return existing;
        }

        var deck = new GameObject(CargoDeckName);
        deck.transform.SetParent(ship, false);
        deck.transform.localPosition = CargoDeckLocal;
        return deck.transform;
    }

    internal Transform CargoDeckAnchor => EnsureCargoDeck(transform);

    /// <summary>
    /// Tests the point in the cargo collider's local space against its box.
    /// </summary>
    internal bool ContainsCargo(Vector3 point)
        => _cargoBounds != null && new Bounds(
               _cargoBounds.center,
               _cargoBounds.size)
            .Contains(_cargoBounds.transform.InverseTransformPoint(point));

    /// <summary>
    /// Reserves a seat for a squad member and keeps it stable across calls. Reservations are stored
    /// ship-local, so a seat moves with the ship. A new seat avoids the other reservations,
    /// soldiers who have already boarded, and soldiers standing in the boarding area who are not
    /// mid-link.
    /// </summary>
    internal Vector3 BoardingSlot(EnemyAI member)
    {
        // Drops reservations held by destroyed or dead members before reading, so their seats
        // become free again.
        foreach (var stale in _reservedBoardingSeats.Keys
                     .Where(s => s == null || s.isEnemyDead).ToArray())
        {
            _reservedBoardingSeats.Remove(stale);
        }

        if (_reservedBoardingSeats.TryGetValue(member, out var kept))
        {
            return transform.TransformPoint(kept);
        }

        // Rebuilds the occupied-point list from scratch on each call that needs a new seat.
        _boardedPositions.Clear();
        foreach (var held in _reservedBoardingSeats)
        {
            if (held.Key != member)
            {
                _boardedPositions.Add(transform.TransformPoint(held.Value));
            }
        }

        var others = RoundManager.Instance != null
            ? RoundManager.Instance.SpawnedEnemies
            : null;
        if (others != null)
        {
            foreach (var other in others)
            {
                if (other is not BlacksiteSoldierAI soldier
                    || soldier == member
                    || soldier.isEnemyDead)
                {
                    continue;
                }

                if (soldier.HasBoardedShip
                    || (InBoardingAreaOf(soldier)
                        && !soldier.Navigator.IsCrossingShipLink))
                {
                    _boardedPositions.Add(soldier.transform.position);
                }
            }
        }

        int mask = StartOfRound.Instance != null
            ? StartOfRound.Instance.collidersAndRoomMaskAndDefault
            : -1;
        if (!BlacksiteShipNavigation.TryBoardingSlot(
                transform,
                member.transform,
                ApproachPosition,
                _boardedPositions,
                mask,
                out var slot))
        {
            // When no slot is found, the member gets the shared boarding point and no reservation
            // is made, which TryDeckRoute treats as a failure.
            return BoardingPosition;
        }

        _reservedBoardingSeats[member] = transform.InverseTransformPoint(slot);
        return slot;
    }

    private bool InBoardingAreaOf(BlacksiteSoldierAI other)
    {
        return BlacksiteShipNavigation.InBoardingArea(
            transform, other.transform.position);
    }

    /// <summary>
    /// Runs on every peer. It caches the door, lockers, cargo bounds, thrusters and other child
    /// lookups, then sets _spawnSetupStage to 0 so that Update performs the heavier setup one stage
    /// per frame. The hull is hidden at once if ship materials are not yet prewarmed.
    /// </summary>
    public override void OnNetworkSpawn()
    {
        long lookups = MoonContractTimingScope.Timestamp();
        _mission = GetComponent<BlacksiteRetrievalMissionController>();
        _previousShipPosition = transform.position;
        _previousShipRotation = transform.rotation;
        _door = GetComponentsInChildren<Animator>(true).FirstOrDefault(a => a.name == "AnimatedShipDoor");
        // First() throws if there is no StorageCloset child, so the ship prefab must include one.
        var closet = GetComponentsInChildren<Transform>(true).First(t => t.name == "StorageCloset");
        _storageCloset = closet;
        _lockers = closet.GetComponentsInChildren<Animator>(true);
        if (_door != null)
        {
            // Animators keep updating when off screen, so door and locker states are correct the
            // moment they come into view.
            _door.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        }

        foreach (var locker in _lockers)
        {
            locker.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        }

        // Resets the cached write states so that the first ApplyDoors pushes every value to the
        // obstacles and animators.
        InvalidateDoorWrites();
        _cargoBounds = transform.Find("CargoBounds").GetComponent<BoxCollider>();
        EnsureCargoDeck(transform);
        MoonContractTimingScope.Record("Ship.OnNetworkSpawn.Lookups", lookups);

        lookups = MoonContractTimingScope.Timestamp();
        _flames = GetComponentsInChildren<Renderer>(true).Where(r => r.name == "ThrusterFlame").ToArray();
        _thrusterLights = GetComponentsInChildren<Light>(true).Where(l => l.name == "ThrusterLight").ToArray();
        _thrusterAudio = GetComponentsInChildren<AudioSource>(true)
            .Where(a => a.name.Contains(ThrusterSourceName)).ToArray();
        MoonContractTimingScope.Record("Ship.OnNetworkSpawn.Lookups", lookups);
        // Setting the stage to 0 arms AdvanceSpawnSetup; the field starts at the stage count, so
        // nothing runs before spawn.
        _spawnSetupStage = 0;

        ApplyBoarding();
        _awaitingShipPrewarm = !BlacksiteRuntimePrewarm.ShipMaterialsReady;
        ApplyHullPresentation();
    }

    /// <summary>
    /// Performs one setup stage per call and times it. After the last stage it logs a per-stage
    /// summary, as a warning if any stage took 25 ms or more, otherwise as info, and only when
    /// timing logging is enabled.
    /// </summary>
    private void AdvanceSpawnSetup()
    {
        int stage = _spawnSetupStage++;
        long stepStarted = System.Diagnostics.Stopwatch.GetTimestamp();
        switch (stage)
        {
            case 0:
                BlacksiteRappelDavit.Create(transform);
                break;
            case 1:
                InitializeAudio();
                break;
            case 2:
                // Command 1 opens the ramp and command 0 closes it; UseDoorServerRpc uses the same
                // numbers.
                BindButton("StartButton", 1);
                BindButton("StopButton", 0);
                var lever = GetComponentsInChildren<Transform>(true)
                    .FirstOrDefault(t => t.name == "GiantCylinderMagnet");
                _magnetPoint = lever != null ? lever.Find("MagnetPoint") : null;
                _magnetLeverTransform = GetComponentsInChildren<Transform>(true)
                    .FirstOrDefault(t => t.name == "MagnetLever");
                if (_magnetLeverTransform != null)
                {
                    _magnetLeverTrigger = BindControl(_magnetLeverTransform, "Magnet lever (off)");
                    // Only the client that owns the interacting player sends the RPC, so one press
                    // yields one request.
                    _magnetLeverTrigger.onInteract.AddListener(player =>
                    {
                        if (player != null && player.IsOwner)
                        {
                            UseMagnetLeverServerRpc();
                        }
                    });
                }

                // Locker i is bound to command i + 2. The prompt attaches to a "Cube" child when
                // there is one, or to the locker itself.
                for (int locker = 0; locker < _lockers.Length; locker++)
                {
                    BindInteraction(
                        _lockers[locker].transform.Find("Cube") ?? _lockers[locker].transform,
                        locker + 2,
                        "Open / close storage",
                        Vector3.one);
                }

                break;
            case 3:
                for (int index = 0; index < BlacksiteLandingGearPolicy.Ladders.Length; index++)
                {
                    BindLadder(index);
                }

                break;
            case 4:
            {
                // Carving box across the doorway, 4.5 m wide, 4.1 m tall and 0.45 m deep, at local
                // z 8.9. ApplyDoors enables it while the grounded ship's ramp is closed or has
                // only just opened.
                var gate = new GameObject("BlacksiteDoorNavigation");
                gate.transform.SetParent(transform, false);
                gate.transform.localPosition = new Vector3(0f, 2f, 8.9f);
                _doorObstacle = gate.AddComponent<NavMeshObstacle>();
                _doorObstacle.shape = NavMeshObstacleShape.Box;
                _doorObstacle.size = new Vector3(4.5f, 4.1f, 0.45f);
                _doorObstacle.carving = true;
                var evidence =
                    BlacksiteDiagnostics.Enabled ? new List<string>() : null;
                foreach (var spec in BlacksiteHullBlockers.Specs(
                    transform, _storageCloset, evidence))
                {
                    AddHullBlocker(spec.Label, spec.Center, spec.Size);
                    // Blockers whose placement was computed rather than fixed are logged with
                    // their final local placement.
                    if (!spec.Fixed)
                    {
                        BlacksiteDiagnostics.Log(
                            "ShipAccess",
                            $"hull blocker {spec.Label}: localCenter={spec.Center}, size={spec.Size}.");
                    }
                }

                if (evidence != null)
                {
                    foreach (string line in evidence)
                    {
                        BlacksiteDiagnostics.Log("ShipAccess", line);
                    }
                }

                // Applied once setup is complete, so the freshly created door obstacle gets its
                // first state right away.
                ApplyDoors();
                break;
            }
        }

        // Stage durations are kept so the summary below can report every stage together.
        _spawnSetupMilliseconds[stage] = ContractRuntimeFrameBudget.ElapsedMilliseconds(stepStarted);
        MoonContractTimingScope.Record(SpawnSetupStepNames[stage], stepStarted);
        if (_spawnSetupStage < SpawnSetupStageCount)
        {
            return;
        }

        bool noteworthy = false;
        for (int index = 0; index < SpawnSetupStageCount; index++)
        {
            noteworthy |= _spawnSetupMilliseconds[index] >= 25d;
        }

        // A fast setup logs only when timing logging is switched on.
        if (!noteworthy && ContractsBootstrap.PerformanceTimingLogging?.Value != true)
        {
            return;
        }

        var message = new System.Text.StringBuilder("[MoonContracts.Timing] Blacksite.Ship.SpawnSetup");
        for (int index = 0; index < SpawnSetupStageCount; index++)
        {
            message.Append(' ').Append(SpawnSetupStageNames[index]).Append('=')
                .Append(_spawnSetupMilliseconds[index].ToString("0.00")).Append("ms");
        }

        if (noteworthy)
        {
            ContractsBootstrap.Log?.LogWarning(message.ToString());
        }
        else
        {
            ContractsBootstrap.Log?.LogInfo(message.ToString());
        }
    }

    /// <summary>
    /// Adds a disabled carving box and remembers its spec. ApplyDoors configures it for the ground
    /// and enables it while the ship is grounded without hovering. With carveOnlyStationary off,
    /// the carve keeps tracking the box even while it moves.
    /// </summary>
    private void AddHullBlocker(string label, Vector3 center, Vector3 size)
    {
        var blockerObject = new GameObject("BlacksiteHullNavigation_" + label);
        blockerObject.transform.SetParent(transform, false);
        blockerObject.transform.localPosition = center;
        var blocker = blockerObject.AddComponent<NavMeshObstacle>();
        blocker.shape = NavMeshObstacleShape.Box;
        blocker.size = size;
        blocker.carving = true;
        blocker.carveOnlyStationary = false;
        blocker.enabled = false;
        _hullObstacles.Add(blocker);
        _groundCarves[blocker] = new BlacksiteHullBlockerSpec(label, center, size, true);
    }

    private void BindButton(string name, int command)
    {
        var button = GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);
        if (button != null)
        {
            BindInteraction(button, command, command == 1 ? "Open Blacksite ship" : "Close Blacksite ship");
        }
    }

    /// <summary>
    /// Wraps BindControl so that an interaction by the local owning player sends the given door or
    /// locker command to the server.
    /// </summary>
    private void BindInteraction(
        Transform target,
        int command,
        string verb,
        Vector3? size = null)
    {
        var trigger = BindControl(target, verb, size);
        trigger.onInteract.AddListener(player =>
        {
            if (player != null && player.IsOwner)
            {
                UseDoorServerRpc(command);
            }
        });
    }

    /// <summary>
    /// Creates an interaction volume of the given size, a 0.4 m cube by default, with a prompt and
    /// a locked tooltip.
    /// </summary>
    private static InteractTrigger BindControl(Transform target, string verb,
        Vector3? size = null)
    {
        var trigger = BlacksiteShipPresentation.CreateControlVolume(
            target, size ?? (Vector3.one * 0.4f)).gameObject.AddComponent<InteractTrigger>();
        InteractTriggerSetup.ConfigureCommonTrigger(trigger, false, 0f);
        InteractPrompt.Set(trigger, verb);
        trigger.disabledHoverTip = "[ Control locked ]";
        return trigger;
    }

    /// <summary>
    /// Wires a player ladder from five named children that carry the index as a suffix. A missing
    /// anchor throws rather than leaving a half-built ladder. The trigger starts non-interactable
    /// until ApplyPlayerLadders enables it.
    /// </summary>
    private void BindLadder(int index)
    {
        Transform Anchor(string name) => GetComponentsInChildren<Transform>(true)
            .FirstOrDefault(t => t.name == name + index);

        // Resolve the V2 ladder prefab by child name.
        var bottom = Anchor("LadderBottom");
        var top = Anchor("LadderTop");
        var node = Anchor("LadderNode");
        var horizontal = Anchor("LadderHorizontal");
        var trigger = Anchor("LadderTrigger");
        if (bottom == null || top == null || node == null ||
            horizontal == null || trigger == null)
        {
            throw new InvalidOperationException(
                "BlacksiteGeometryV2 ladder anchors missing");
        }

        int interactLayer = LayerMask.NameToLayer("InteractableObject");
        // Falls back to layer 9 when the named layer does not exist.
        trigger.gameObject.layer = interactLayer < 0 ? 9 : interactLayer;
        trigger.gameObject.tag = "InteractTrigger";
        var component = trigger.GetComponent<InteractTrigger>()
                        ?? trigger.gameObject.AddComponent<InteractTrigger>();
        InteractTriggerSetup.ConfigureCommonTrigger(component, false, 0f);
        component.isLadder = true;
        component.interactable = false;
        _playerLadders[index] = component;
        InteractPrompt.Set(component, "Use ladder");
        component.disabledHoverTip = "[ Ladder stowed ]";
        component.bottomOfLadderPosition = bottom;
        component.topOfLadderPosition = top;
        component.ladderPlayerPositionNode = node;
        component.ladderHorizontalPosition = horizontal;
        BlacksiteDiagnostics.Log(
            "ShipAccess",
            $"ladder {BlacksiteLandingGearPolicy.Ladders[index].Name} bound for players"
            + $": bottom={bottom.localPosition}, top={top.localPosition}.");
    }

    /// <summary>
    /// Enables a player ladder only on a grounded, non-hover landing with a ladder, and only for
    /// the index the access names. For the enabled one it moves the bottom anchor to the current
    /// mount point each frame.
    /// </summary>
    private void ApplyPlayerLadders()
    {
        for (int index = 0; index < _playerLadders.Length; index++)
        {
            var trigger = _playerLadders[index];
            if (trigger == null)
            {
                continue;
            }

            trigger.interactable = IsGrounded
                                   && !IsHovering
                                   && HasLadder
                                   && Access.LadderIndex == index;
            if (trigger.interactable)
            {
                trigger.bottomOfLadderPosition.localPosition =
                    Access.LadderMountLocal;
            }
        }
    }

    /// <summary>
    /// Server check for a door or locker press. It rejects unknown or dead senders, presses while
    /// airborne, commands outside 0 to 3, and players more than 4 m from the panel or locker. All
    /// commands share one 0.35 s cooldown.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    private void UseDoorServerRpc(int command, ServerRpcParams rpc = default)
    {
        if (NetworkManager is not { IsListening: true })
        {
            return;
        }

        var player = StartOfRound.Instance?.allPlayerScripts.FirstOrDefault(p => p != null && p.actualClientId == rpc.Receive.SenderClientId);
        if (player == null || player.isPlayerDead || !IsGrounded || command is < 0 or > 3)
        {
            return;
        }

        // Commands 0 and 1 use the door's button panel as the source; commands 2 and 3 use lockers
        // 0 and 1.
        var source = command < 2 ? _door.transform.Find("HangarDoorButtonPanel") : _lockers.ElementAtOrDefault(command - 2)?.transform;
        if (source == null || Vector3.Distance(player.transform.position, source.position) > 4f)
        {
            return;
        }

        if (Time.time - _lastDoorUse < 0.35f)
        {
            return;
        }

        _lastDoorUse = Time.time;
        if (command < 2)
        {
            // A close is refused while a player, enemy or cart stands in the doorway probe, so the
            // ramp cannot close on them.
            if (command == 0 && DoorwayOccupied())
            {
                return;
            }

            _doorOpen.Value = command == 1;
        }
        else
        {
            // Example: with mask 0b01, command 3 toggles bit 1 and the mask becomes 0b11; a second
            // command 3 returns it to 0b01.
            _lockerDoors.Value ^= (byte)(1 << (command - 2));
        }
    }

    /// <summary>
    /// Starts the inbound flight on the server. It stores the plan and landing pose, publishes the
    /// plan's access, and places the ship at the start of the corridor. The flight lasts at least 3
    /// s. Setting _flightInitialized lets Update's server flight logic begin.
    /// </summary>
    internal void InitializeServer(
        Vector3 landing,
        Quaternion rotation,
        float seconds,
        in BlacksiteLandingPlan plan,
        float footToDeck)
    {
        if (!IsServer)
        {
            return;
        }

        _plan = plan;
        WriteAccessServer(plan.Access, footToDeck);
        ApplyBoarding();
        _landingPosition = landing;
        _landingRotation = rotation;
        _landingAltitude = plan.Access.Altitude;
        // Example: seconds = 1 still yields a 3 s flight; seconds = 7 is used as is.
        _duration = Mathf.Max(3f, seconds);
        _began = Time.time;
        _extractionStepAt = Time.time;
        _phase.Value = (byte)BlacksiteShipPhase.Inbound;
        _doorOpen.Value = false;
        _thrust.Value = 1f;
        FlyCorridorServer(0f);
        _flightInitialized = true;
    }

    /// <summary>
    /// Moves only from Landed to Boarding; any other phase ignores the call.
    /// </summary>
    internal void BeginBoardingServer()
    {
        if (IsServer &&
            Phase == BlacksiteShipPhase.Landed)
        {
            _phase.Value = (byte)BlacksiteShipPhase.Boarding;
            _boardAt = Time.time;
        }
    }

    /// <summary>
    /// Reopens the ramp while grounded, unless a player used a door control in the last 4 s.
    /// </summary>
    internal void EnsureAccessServer()
    {
        if (IsServer &&
            IsGrounded &&
            Time.time - _lastDoorUse > 4f)
        {
            _doorOpen.Value = true;
        }
    }

    /// <summary>
    /// Starts departure only when grounded, cargo allows it, and nothing holds the doorway or the
    /// ladder or rope. A refusal returns false and logs the reasons at most once every 5 s. On
    /// success the ramp closes, the nav data is released and the hull hide time is scheduled.
    /// </summary>
    internal bool TryBeginDepartureServer(float seconds)
    {
        if (!(IsServer && IsGrounded && CargoReadyForDeparture))
        {
            return false;
        }

        float now = Time.time;
        if (LiftOffVetoed(out var doorway, out var ladder))
        {
            if (now >= _nextDepartureRefusedLog)
            {
                _nextDepartureRefusedLog = now + 5f;
                BlacksiteDiagnostics.Log("Extraction",
                    "departure refused; doorway=" + BlacksiteLiftOffHolds.Label(doorway)
                    + ", ladder=" + BlacksiteLiftOffHolds.Label(ladder));
            }
            return false;
        }

        _phase.Value = (byte)BlacksiteShipPhase.Departing;
        _doorOpen.Value = false;
        // Departure lasts at least 8 s. The hull hides 48% of the way in, so a 10 s departure
        // starting at server time T hides at T + 4.8.
        _duration = Mathf.Max(8f, seconds);
        _departureAt = CargoNow;
        ReleaseNavigation();
        _departureHideAt.Value = _departureAt + _duration * 0.48f;
        if (_mission != null)
        {
            _mission.SquadDirector?.ReportDeparture();
        }

        return true;
    }

    /// <summary>
    /// Places the ship along the corridor toward the landing pose; 0 is the corridor start and 1 is
    /// touchdown. The rotation stays at the landing rotation throughout.
    /// </summary>
    private void FlyCorridorServer(float inboundShare)
    {
        transform.SetPositionAndRotation(BlacksiteFlightCorridor.Point(
            _landingPosition, _landingRotation, _landingAltitude, inboundShare),
            _landingRotation);
    }

    /// <summary>
    /// Per-frame driver. Every peer applies presentation in a fixed order; ApplyAudio must come
    /// before ApplyDoors so door cues detect a change before ApplyDoors records it. The server then
    /// ticks the rendezvous and advances the flight phases.
    /// </summary>
    private void Update()
    {
        if (!IsSpawned)
        {
            return;
        }

        using var hitchScope = BlacksiteHitchTracer.Scope(BlacksiteHitchScope.ShipUpdate);
        using var updateTiming = new MoonEscalationState.UpdateTiming("BlacksiteShipController.Update");
        if (_awaitingShipPrewarm)
        {
            using (var scope = new MoonContractTimingScope("Blacksite.Ship.SpawnSetup.Prewarm"))
            {
                TickShipPrewarm();
            }
        }

        // Each frame advances at most one setup stage until all stages have run.
        if (_spawnSetupStage < SpawnSetupStageCount)
        {
            using (var scope = new MoonContractTimingScope("Blacksite.Ship.SpawnSetup"))
            {
                AdvanceSpawnSetup();
            }
        }

        using (var scope = new MoonContractTimingScope("Blacksite.Ship.Boarding"))
        {
            ApplyBoarding();
        }

        using (var scope = new MoonContractTimingScope("Blacksite.Ship.Presentation"))
        {
            ApplyHullPresentation();
        }

        using (var scope = new MoonContractTimingScope("Blacksite.Ship.Audio"))
        {
            ApplyAudio();
        }

        using (var scope = new MoonContractTimingScope("Blacksite.Ship.Doors"))
        {
            ApplyDoors();
        }

        using (var scope = new MoonContractTimingScope("Blacksite.Ship.MagnetLever"))
        {
            ApplyMagnetLever();
        }

        using (var scope = new MoonContractTimingScope("Blacksite.Ship.Thrusters"))
        {
            ApplyThrusters();
        }

        using (var scope = new MoonContractTimingScope("Blacksite.Ship.PlayerLadders"))
        {
            ApplyPlayerLadders();
        }

        using (var scope = new MoonContractTimingScope("Blacksite.Ship.CableHook"))
        {
            ApplyCableHook();
        }

        // Flight and rendezvous logic is server-only and waits for InitializeServer.
        if (!IsServer ||
            !_flightInitialized)
        {
            return;
        }

        using (var scope = new MoonContractTimingScope("Blacksite.Ship.Rendezvous"))
        {
            TickRendezvousServer();
        }

        if (Phase is BlacksiteShipPhase.Inbound or BlacksiteShipPhase.Returning)
        {
            // Example: a flight that began at t = 100 with a 12 s duration has progress 0.5 at t =
            // 106 and stays at 1 from t = 112.
            float progress = Mathf.Clamp01((Time.time - _began) / _duration);
            using (var scope = new MoonContractTimingScope("Blacksite.Ship.Corridor"))
            {
                FlyCorridorServer(progress);
            }

            // The bake counts as ready once its async operation has finished, or when there is no
            // operation to wait on.
            if (_deckBake == BlacksiteDeckBake.Baking
                && (_navigationBuild == null || _navigationBuild.isDone))
            {
                _deckBake = BlacksiteDeckBake.Ready;
            }

            // The touchdown policy decides from flight completion and bake state whether to start
            // the bake, keep waiting, or ground the ship.
            var step = BlacksiteTouchdownPolicy.Arrival(progress >= 1f, _deckBake);
            if (step == BlacksiteTouchdownStep.BeginBake)
            {
                using (var scope = new MoonContractTimingScope("Blacksite.Touchdown.BeginBake"))
                {
                    BeginNavigationBuild();
                }
            }
            else if (BlacksiteTouchdownPolicy.Grounds(step))
            {
                using (var ground = new MoonContractTimingScope("Blacksite.Touchdown.Ground"))
                {
                    // Captured before the phase changes, because a return flight also needs the
                    // relanding proof.
                    bool relanding = Phase == BlacksiteShipPhase.Returning;
                    using (var touchdown = new MoonContractTimingScope("Blacksite.Touchdown.State"))
                    {
                        _phase.Value = (byte)BlacksiteShipPhase.Landed;
                        // A hovering ship keeps 35% thrust so its flames stay lit; a ground
                        // landing cuts thrust to zero.
                        _thrust.Value = IsHovering ? 0.35f : 0f;
                        _doorOpen.Value = true;
                    }

                    using (var scope = new MoonContractTimingScope("Blacksite.Touchdown.FinishNavigation"))
                    {
                        FinishNavigation();
                    }

                    _landedAt = Time.time;
                    if (relanding)
                    {
                        using (var scope = new MoonContractTimingScope("Blacksite.Touchdown.ProveRelanding"))
                        {
                            ProveRelandingServer();
                        }
                    }

                    using (var scope = new MoonContractTimingScope("Blacksite.Touchdown.RehookCargo"))
                    {
                        // A crate left parked on the moon is re-hooked so its cable trip can
                        // resume after the return.
                        RehookParkedCargoServer();
                    }
                }
            }
        }
        else if (Phase == BlacksiteShipPhase.Landed &&
                 !_deploymentNotified &&
                 Time.time - _landedAt >= 1.5f)
        {
            _deploymentNotified = true;
            using (var scope = new MoonContractTimingScope("Blacksite.Ship.NotifyLanded"))
            {
                MoonEscalationState.NotifyBlacksiteShipLanded(this, _landingPosition, _landingRotation);
            }
        }
        else if (Phase == BlacksiteShipPhase.Departing)
        {
            // Uses the server clock, so the departure progress matches _departureHideAt on every
            // peer.
            var progress = Mathf.Clamp01(
                (float)(CargoNow - _departureAt) / _duration);
            // Thrust reaches full at 20% progress: with a 10 s departure, 1 s in gives progress
            // 0.1 and thrust 0.5. The ship leaves its pad only after that 20% mark.
            _thrust.Value = Mathf.Clamp01(progress * 5f);
            if (progress > 0.2f)
            {
                using (var scope = new MoonContractTimingScope("Blacksite.Ship.Departure.Corridor"))
                {
                    FlyCorridorServer(BlacksiteFlightCorridor.DepartureShare(progress));
                }
            }

            if (BlacksiteFlightCorridor.DepartureDone(progress))
            {
                using (var scope = new MoonContractTimingScope("Blacksite.Ship.Departure.ExtractionStep"))
                {
                    EnterExtractionStepServer(BlacksiteExtractionStep.Departed);
                }

                using (var scope = new MoonContractTimingScope("Blacksite.Ship.Departure.Phase"))
                {
                    _phase.Value = (byte)BlacksiteShipPhase.Departed;
                }

                using (var scope = new MoonContractTimingScope("Blacksite.Ship.Departure.Notify"))
                {
                    MoonEscalationState.NotifyBlacksiteShipDeparted(this);
                }
            }
        }
    }

    /// <summary>
    /// Lets the return flight touch down without waiting for a slow bake. It marks the bake ready
    /// only while returning with a bake still running and the flight time fully elapsed.
    /// </summary>
    private void ForceArrivalServer()
    {
        if (Phase != BlacksiteShipPhase.Returning ||
            _deckBake != BlacksiteDeckBake.Baking)
        {
            return;
        }

        if (Time.time - _began < _duration)
        {
            return;
        }

        _deckBake = BlacksiteDeckBake.Ready;
    }

    /// <summary>
    /// Runs after movement. It carries the local player standing in the cargo volume by the ship's
    /// motion since the last frame, then updates the crate, rappel cable, passengers and hover
    /// visual for this pose.
    /// </summary>
    private void LateUpdate()
    {
        if (!IsSpawned)
        {
            return;
        }

        var localPlayer = GameNetworkManager.Instance?.localPlayerController;
        var carriedSpace = transform.position - _previousShipPosition;
        // A move of 20 m or more in one frame (a squared length of 400) is treated as a jump
        // rather than flight, and the player is not carried.
        if (localPlayer != null && !localPlayer.isPlayerDead &&
            !localPlayer.isInsideFactory && _cargoBounds != null &&
            carriedSpace.sqrMagnitude > 0f && carriedSpace.sqrMagnitude < 400f)
        {
            // The player's offset is expressed in the previous ship frame and tested against the
            // cargo box, then placed at the same ship-local point in the new frame, so the player
            // moves and turns with the hull.
            var relative = Quaternion.Inverse(_previousShipRotation)
                           * (localPlayer.transform.position - _previousShipPosition);
            var volume = new Bounds(_cargoBounds.transform.localPosition + _cargoBounds.center, _cargoBounds.size);
            if (volume.Contains(relative))
            {
                localPlayer.transform.position = transform.TransformPoint(relative);
            }
        }

        _previousShipPosition = transform.position;
        _previousShipRotation = transform.rotation;
        ApplyRendezvousReplica();
        ApplyRappel();
        ApplyPassengers();
        ApplyHoverVisual();
    }

    /// <summary>
    /// A probe box centred 1.6 m up and 8.5 m forward in ship space. Its half extents,
    /// DoorwayProbeHalf, give a box 4 m wide, 3.2 m tall and 1.3 m deep.
    /// </summary>
    private Vector3 DoorwayProbeCenter =>
        transform.TransformPoint(new Vector3(0f, 1.6f, 8.5f));

    private bool DoorwayOccupied() => Occupied(DoorwayProbeCenter, DoorwayProbeHalf);

    /// <summary>
    /// Combines the doorway and ladder or rope holds; any non-empty hold vetoes lift-off.
    /// </summary>
    private bool LiftOffVetoed(out BlacksiteLiftOffHold doorway, out BlacksiteLiftOffHold ladder)
    {
        doorway = LiftOffBodies(DoorwayProbeCenter, DoorwayProbeHalf);
        ladder = LadderHold();
        return (doorway | ladder) != BlacksiteLiftOffHold.None;
    }

    /// <summary>
    /// On a ground landing, one box spans the ladder from mount to top with 1 m of margin above and
    /// below. Example: a mount at y 0 and a top at y 4 give a centre at y 3 and a half height of 3,
    /// covering y 0 to 6. In hover mode the holds come from the rope's users plus 1.96 m tall boxes
    /// at the mount and the top.
    /// </summary>
    private BlacksiteLiftOffHold LadderHold()
    {
        if (!HasLadder)
        {
            return BlacksiteLiftOffHold.None;
        }

        var mount = LadderMountPosition;
        var top = LadderTopPosition;
        if (IsHovering)
        {
            var rope = BlacksiteLiftOffHolds.Rope(
                Ladder.HasOccupant(Time.time),
                RappelUsedByPlayer,
                CargoUsesCable || HookBusy);
            float height = 1.96f;
            var half = new Vector3(0.8f, height * 0.5f, 0.8f);
            return rope
                   | LiftOffBodies(mount + Vector3.up * (height * 0.5f), half)
                   | LiftOffBodies(top + Vector3.up * (height * 0.5f), half);
        }

        return LiftOffBodies(
            (mount + top) * 0.5f + Vector3.up,
            new Vector3(0.8f, Mathf.Abs(top.y - mount.y) * 0.5f + 1f, 0.8f));
    }

    /// <summary>
    /// Classifies each foreign body in the box. Soldiers are tested before the generic EnemyAI
    /// branch, so they report as members rather than enemies. Players pass whether they are alive
    /// and controlled, and carts pass whether they are attached, so the hold helper can weigh them.
    /// </summary>
    private BlacksiteLiftOffHold LiftOffBodies(Vector3 center, Vector3 half)
    {
        var holds = BlacksiteLiftOffHold.None;
        int count = ProbeBox(center, half);
        for (int index = 0; index < count; index++)
        {
            var collider = _doorOccupants[index];
            if (!ForeignBody(collider))
            {
                continue;
            }

            if (collider.GetComponentInParent<BlacksiteSoldierAI>() != null)
            {
                holds |= BlacksiteLiftOffHolds.Of(BlacksiteLiftOffBody.Member, false);
                continue;
            }

            var player = collider.GetComponentInParent<PlayerControllerB>();
            if (player != null)
            {
                holds |= BlacksiteLiftOffHolds.Of(
                    BlacksiteLiftOffBody.Player,
                    player.isPlayerControlled && !player.isPlayerDead);
                continue;
            }

            var cart = collider.GetComponentInParent<PayloadCartController>();
            if (cart != null)
            {
                holds |= BlacksiteLiftOffHolds.Of(
                    BlacksiteLiftOffBody.Cart,
                    cart.IsAttached || cart.IsNpcAttached);
            }
            else if (collider.GetComponentInParent<EnemyAI>() != null)
            {
                holds |= BlacksiteLiftOffHolds.Of(BlacksiteLiftOffBody.Enemy, false);
            }
        }

        return holds;
    }

    /// <summary>
    /// Overlap query that grows its shared buffer whenever the result fills it. From 32 it doubles
    /// to 64, 128 and then 256, and at 256 it returns even if that buffer is full.
    /// </summary>
    private int ProbeBox(Vector3 center, Vector3 half)
    {
        while (true)
        {
            int count = Physics.OverlapBoxNonAlloc(
                center, half, _doorOccupants, transform.rotation, -1, QueryTriggerInteraction.Ignore);
            if (count < _doorOccupants.Length || _doorOccupants.Length >= MaxOccupantProbe)
            {
                return count;
            }

            _doorOccupants = new Collider[Mathf.Min(MaxOccupantProbe, _doorOccupants.Length * 2)];
        }
    }

    /// <summary>
    /// Ignores the ship's own colliders, colliders that BlacksiteBodyCollision treats as bodies,
    /// and seated passengers, so the ship and its cargo never block themselves.
    /// </summary>
    private bool ForeignBody(Collider collider)
    {
        return collider != null
               && !collider.transform.IsChildOf(transform)
               && !BlacksiteBodyCollision.IsBody(collider)
               && !IsPassengerCollider(collider);
    }

    /// <summary>
    /// True as soon as any player, enemy or payload cart is in the box; used to refuse closing the
    /// ramp.
    /// </summary>
    private bool Occupied(Vector3 center, Vector3 half)
    {
        int count = ProbeBox(center, half);
        for (int index = 0; index < count; index++)
        {
            var collider = _doorOccupants[index];
            if (!ForeignBody(collider))
            {
                continue;
            }

            if (collider.GetComponentInParent<PlayerControllerB>() != null
                || collider.GetComponentInParent<EnemyAI>() != null
                || collider.GetComponentInParent<PayloadCartController>() != null)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True while any living, controlled player outside the facility is on the deck or inside the
    /// cargo bounds. StationVetoes uses it to keep the ship on station.
    /// </summary>
    internal bool PlayerAboardShip
    {
        get
        {
            if (StartOfRound.Instance == null)
            {
                return false;
            }

            foreach (var player in StartOfRound.Instance.allPlayerScripts)
            {
                if (player != null && player.isPlayerControlled && !player.isPlayerDead
                    && !player.isInsideFactory && Aboard(player.transform.position))
                {
                    return true;
                }
            }

            return false;
        }
    }

    private static readonly Vector3 DoorwayProbeHalf = new(2f, 1.6f, 0.65f);

    private const int MaxOccupantProbe = 256;

    private readonly List<BlacksiteSoldierAI> _departureMembers = new();

    /// <summary>
    /// Per-member boarding facts for the departure verdict. The array grows to the living count and
    /// is reused between ticks.
    /// </summary>
    private BlacksiteBoardingFact[] _boardingFacts = new BlacksiteBoardingFact[10];

    private Transform _storageCloset;

    private bool _flightInitialized;

    private const int SpawnSetupStageCount = 5;

    /// <summary>
    /// Starts at the stage count so that Update runs no setup until OnNetworkSpawn resets it to 0.
    /// </summary>
    private int _spawnSetupStage = SpawnSetupStageCount;

    private readonly double[] _spawnSetupMilliseconds = new double[SpawnSetupStageCount];

    private static readonly string[] SpawnSetupStageNames = new[]
    {
        "Davit", "Audio", "Controls", "Ladders", "Obstacles",
    };

    private static readonly string[] SpawnSetupStepNames = new[]
    {
        "Blacksite.Ship.SpawnSetup.Davit",
        "Blacksite.Ship.SpawnSetup.Audio",
        "Blacksite.Ship.SpawnSetup.Controls",
        "Blacksite.Ship.SpawnSetup.Ladders",
        "Blacksite.Ship.SpawnSetup.Obstacles",
    };

    /// <summary>
    /// Spec recorded for each hull blocker. ApplyDoors passes it to ConfigureGroundObstacle before
    /// enabling the blocker.
    /// </summary>
    private readonly Dictionary<NavMeshObstacle, BlacksiteHullBlockerSpec>
        _groundCarves = new();

    /// <summary>
    /// Write caches hold -1 for unknown, 0 for off and 1 for on. A value is written only when it
    /// differs, and resetting to -1 forces the next write.
    /// </summary>
    private readonly List<sbyte> _hullObstacleWritten = new();

    private sbyte _doorObstacleWritten = -1;

    private sbyte _doorOrbitWritten = -1;

    private sbyte _doorClosedWritten = -1;

    private Collider[] _doorOccupants = new Collider[32];

    private const sbyte WriteUnknown = -1;

    /// <summary>
    /// The component each cache last wrote to. If the door, obstacle or locker array is replaced,
    /// the matching cache is reset.
    /// </summary>
    private NavMeshObstacle _doorObstacleWrittenFor;

    private Animator _doorAnimatorWrittenFor;

    private Animator[] _lockersWrittenFor;

    private LockerWrite[] _lockerWrites;

    /// <summary>
    /// Per-locker animator cache: whether the controller has a bool named "Open" (-1 until
    /// checked), its hash, and the last value written.
    /// </summary>
    private struct LockerWrite
    {
        public int OpenHash;

        public sbyte HasOpen;

        public sbyte Written;
    }

    private bool _hullHidden;

    /// <summary>
    /// Child count when the hull was hidden. If children are added while hidden, the hide pass runs
    /// again to cover them.
    /// </summary>
    private int _hiddenHierarchy;

    private bool _awaitingShipPrewarm;

    private readonly List<Renderer> _hullRenderers = new();

    /// <summary>
    /// Only components that this code switched off are recorded, so showing the hull restores those
    /// alone and leaves anything disabled elsewhere untouched.
    /// </summary>
    private readonly List<Renderer> _renderersOff = new();

    private readonly List<Light> _hullLights = new();

    private readonly List<Light> _lightsOff = new();

    private readonly List<ParticleSystem> _hullParticles = new();

    private readonly List<ParticleSystem> _particlesOff = new();

    private readonly List<AudioSource> _hullAudio = new();

    private readonly List<AudioSource> _loopsOff = new();

    private static readonly int OpenInOrbitHash = Animator.StringToHash("OpenInOrbit");

    private static readonly int ClosedHash = Animator.StringToHash("Closed");

    /// <summary>
    /// Scales the locker cue by 0.90909094 divided by the carry falloff curve at 1/6, capped at 1,
    /// with a divisor of at least 0.0001. Example: if the curve gives 0.5 the result is capped at
    /// 1; if it gives 1, the volume is 0.909.
    /// </summary>
    private static readonly float LockerCueVolumeValue = Mathf.Min(
        1f,
        0.90909094f
        / Mathf.Max(
            0.0001f,
            ContractSpatialAudio.BuildCarryFalloffCurve().Evaluate(0.16666667f)));

    internal static float LockerCueVolume => LockerCueVolumeValue;

    internal const float LockerAudioMinDistance = 1f;

    internal const float LockerAudioMaxDistance = 12f;

    internal const string LandingTurbulenceSourceName = "LandingTurbulence";

    internal const string ThrusterSourceName = "Thruster";

    /// <summary>
    /// Marks every hull, door and animator write as unknown so the next ApplyDoors rewrites all of
    /// them.
    /// </summary>
    private void InvalidateDoorWrites()
    {
        for (int index = 0; index < _hullObstacleWritten.Count; index++)
        {
            _hullObstacleWritten[index] = WriteUnknown;
        }

        _doorObstacleWritten = WriteUnknown;
        InvalidateAnimatorWrites();
    }

    private void InvalidateAnimatorWrites()
    {
        _doorOrbitWritten = _doorClosedWritten = WriteUnknown;
        if (_lockerWrites != null)
        {
            for (int index = 0; index < _lockerWrites.Length; index++)
            {
                _lockerWrites[index].Written = WriteUnknown;
            }
        }
    }

    /// <summary>
    /// Turns the replicated door and locker state into nav carving and animator parameters on every
    /// peer, writing only values that changed.
    /// </summary>
    private void ApplyDoors()
    {
        if (_visualDoorOpen != DoorsOpen)
        {
            _visualDoorOpen = DoorsOpen;
            _doorChangedAt = Time.time;
        }

        using (var scope = new MoonContractTimingScope("Blacksite.Ship.Doors.Hull"))
        {
            // Hull carving applies only while grounded on a ground landing; a hover landing or a
            // ship in the air carves nothing.
            sbyte hullCarved = IsGrounded && !IsHovering ? (sbyte)1 : (sbyte)0;
            // Grows the cache list alongside the obstacle list, because blockers are added during
            // setup after the first calls.
            while (_hullObstacleWritten.Count < _hullObstacles.Count)
            {
                _hullObstacleWritten.Add(WriteUnknown);
            }

            for (int index = 0; index < _hullObstacles.Count; index++)
            {
                var obstacle = _hullObstacles[index];
                if (obstacle == null ||
                    _hullObstacleWritten[index] == hullCarved)
                {
                    continue;
                }

                // A blocker is configured for the ground on each switch to carved, before it is
                // enabled.
                if (hullCarved == 1 &&
                    _groundCarves.TryGetValue(
                        obstacle,
                        out var spec))
                {
                    BlacksiteHullBlockers.ConfigureGroundObstacle(
                        transform,
                        obstacle,
                        spec);
                }

                obstacle.enabled = hullCarved == 1;
                _hullObstacleWritten[index] = hullCarved;
            }
        }

        using (var scope = new MoonContractTimingScope("Blacksite.Ship.Doors.DoorObstacle"))
        {
            if (!ReferenceEquals(_doorObstacle, _doorObstacleWrittenFor))
            {
                _doorObstacleWrittenFor = _doorObstacle;
                _doorObstacleWritten = WriteUnknown;
            }

            if (_doorObstacle != null)
            {
                // Example: with the ramp opened at t = 10, the gate is still carved at t = 10.5
                // and clears at t = 11. While the ramp is closed and the ship grounded, it stays
                // carved.
                bool doorContentsRetired =
                    DoorsOpen && Time.time - _doorChangedAt >= 1f;
                sbyte doorCarved = IsGrounded &&
                                   (!DoorsOpen || !doorContentsRetired)
                    ? (sbyte)1
                    : (sbyte)0;
                if (_doorObstacleWritten != doorCarved)
                {
                    _doorObstacle.enabled = doorCarved == 1;
                    _doorObstacleWritten = doorCarved;
                }
            }
        }

        using (var scope = new MoonContractTimingScope("Blacksite.Ship.Doors.DoorAnimator"))
        {
            if (!ReferenceEquals(_door, _doorAnimatorWrittenFor))
            {
                _doorAnimatorWrittenFor = _door;
                InvalidateAnimatorWrites();
            }

            if (_door != null)
            {
                // An uninitialised animator may drop writes, so the caches stay unknown and the
                // writes repeat until it is initialised.
                if (!_door.isInitialized)
                {
                    InvalidateAnimatorWrites();
                }

                sbyte closed = (sbyte)(!_doorOpen.Value ? 1 : 0);
                if (_doorOrbitWritten != 0)
                {
                    // OpenInOrbit is forced false and only Closed drives the door.
                    _door.SetBool(OpenInOrbitHash, false);
                    _doorOrbitWritten =
                        _door.isInitialized ? (sbyte)0 : WriteUnknown;
                }

                if (_doorClosedWritten != closed)
                {
                    _door.SetBool(ClosedHash, closed == 1);
                    _doorClosedWritten =
                        _door.isInitialized ? closed : WriteUnknown;
                }
            }
        }

        using (var scope = new MoonContractTimingScope("Blacksite.Ship.Doors.Lockers"))
        {
            var lockers = _lockers;
            if (lockers == null)
            {
                return;
            }

            if (!ReferenceEquals(lockers, _lockersWrittenFor))
            {
                _lockersWrittenFor = lockers;
                _lockerWrites = new LockerWrite[lockers.Length];
                for (int index = 0; index < _lockerWrites.Length; index++)
                {
                    _lockerWrites[index] = new LockerWrite
                    {
                        HasOpen = WriteUnknown,
                        Written = WriteUnknown,
                    };
                }
            }

            for (int index = 0; index < lockers.Length; index++)
            {
                var locker = lockers[index];
                if (locker == null)
                {
                    continue;
                }

                ref var write = ref _lockerWrites[index];
                if (!locker.isInitialized)
                {
                    write.Written = WriteUnknown;
                    continue;
                }

                // The parameter list is scanned once per locker. A locker without an "Open" bool
                // is skipped from then on.
                if (write.HasOpen == WriteUnknown)
                {
                    write.HasOpen = 0;
                    var parameters = locker.parameters;
                    for (int p = 0; p < parameters.Length; p++)
                    {
                        if (parameters[p].type == AnimatorControllerParameterType.Bool
                            && parameters[p].name == "Open")
                        {
                            write.HasOpen = 1;
                            write.OpenHash = parameters[p].nameHash;
                            break;
                        }
                    }
                }

                if (write.HasOpen == 0)
                {
                    continue;
                }

                sbyte open = (sbyte)((_lockerDoors.Value & (1 << index)) != 0
                    ? 1 : 0);
                if (write.Written != open)
                {
                    locker.SetBool(write.OpenHash, open == 1);
                    write.Written = open;
                }
            }
        }
    }

    /// <summary>
    /// Shows or hides the thruster flames, lights and loops from the replicated thrust. Nothing
    /// shows while the hull is hidden.
    /// </summary>
    private void ApplyThrusters()
    {
        if (_flames == null)
        {
            return;
        }

        bool active = _thrust.Value > 0.01f && !_hullHidden;
        foreach (var flame in _flames)
        {
            // Every ancestor up to the ship is reactivated each frame, so toggling the flame
            // object alone decides visibility.
            for (var parent = flame.transform.parent; parent != null && parent != transform; parent = parent.parent)
            {
                parent.gameObject.SetActive(true);
            }

            flame.gameObject.SetActive(active);
            if (active && GameNetworkManager.Instance?.localPlayerController?.gameplayCamera != null)
            {
                BlacksiteShipPresentation.FaceFlame(
                    flame.transform,
                    GameNetworkManager.Instance.localPlayerController.gameplayCamera.transform.position,
                    -transform.up);
            }
        }

        foreach (var light in _thrusterLights)
        {
            light.enabled = active;
        }

        foreach (var audio in _thrusterAudio)
        {
            audio.enabled = true;
            audio.loop = true;
            // The loop volume tracks thrust: a hovering ship at 0.35 thrust plays at about 0.23.
            audio.volume = _thrust.Value * 0.65f;
            if (active && !audio.isPlaying)
            {
                audio.Play();
            }
            else if (!active && audio.isPlaying)
            {
                audio.Stop();
            }
        }
    }

    /// <summary>
    /// Operator precedence groups this as Offsite or Departed, or else Departing once a hide time
    /// exists and server time has reached it.
    /// </summary>
    internal bool HullHidden => Phase is BlacksiteShipPhase.Offsite or BlacksiteShipPhase.Departed
        || Phase == BlacksiteShipPhase.Departing
        && _departureHideAt.Value > 0 && CargoNow >= _departureHideAt.Value;

    /// <summary>
    /// Advances material prewarm and clears the wait flag once the materials are ready.
    /// </summary>
    private void TickShipPrewarm()
    {
        if (!_awaitingShipPrewarm)
        {
            return;
        }

        BlacksiteRuntimePrewarm.AdvanceShipMaterialsForSpawn();
        _awaitingShipPrewarm = !BlacksiteRuntimePrewarm.ShipMaterialsReady;
    }

    /// <summary>
    /// Hides or restores the whole hull hierarchy without destroying anything. Hiding forces
    /// renderers off, disables lights, stops particles and stops audio, and records only what it
    /// changed. Showing undoes exactly those records.
    /// </summary>
    private void ApplyHullPresentation()
    {
        bool hide = HullHidden || _awaitingShipPrewarm;
        // The work is skipped when the state is unchanged, except that a hidden hull reruns once
        // new children appear.
        if (hide == _hullHidden && (!hide || transform.hierarchyCount == _hiddenHierarchy))
        {
            return;
        }

        _hullHidden = hide;
        if (!hide)
        {
            foreach (var renderer in _renderersOff)
            {
                if (renderer != null)
                {
                    renderer.forceRenderingOff = false;
                }
            }

            foreach (var light in _lightsOff)
            {
                if (light != null)
                {
                    light.enabled = true;
                }
            }

            foreach (var emitter in _particlesOff)
            {
                if (emitter != null)
                {
                    emitter.Play(false);
                }
            }

            foreach (var loop in _loopsOff)
            {
                if (loop != null)
                {
                    loop.Play();
                }
            }

            _renderersOff.Clear();
            _lightsOff.Clear();
            _particlesOff.Clear();
            _loopsOff.Clear();
            return;
        }

        _hiddenHierarchy = transform.hierarchyCount;
        GetComponentsInChildren(true, _hullRenderers);
        foreach (var renderer in _hullRenderers)
        {
            if (!renderer.forceRenderingOff)
            {
                renderer.forceRenderingOff = true;
                _renderersOff.Add(renderer);
            }
        }

        GetComponentsInChildren(true, _hullLights);
        foreach (var light in _hullLights)
        {
            if (light.enabled)
            {
                light.enabled = false;
                _lightsOff.Add(light);
            }
        }

        GetComponentsInChildren(true, _hullParticles);
        foreach (var emitter in _hullParticles)
        {
            if (emitter.isPlaying)
            {
                emitter.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                _particlesOff.Add(emitter);
            }
        }

        GetComponentsInChildren(true, _hullAudio);
        foreach (var audio in _hullAudio)
        {
            // Every source is stopped, but only loops that were playing are restarted when the
            // hull shows again.
            if (audio.isPlaying && audio.loop)
            {
                _loopsOff.Add(audio);
            }

            audio.Stop();
        }
    }

    /// <summary>
    /// Spawn setup stage 1. It adds the flight and door sources and takes ship and door clips from
    /// StartOfRound. Locker clips come from the elevator's storage closet, and the thruster loops
    /// are configured. Door closing reuses the opening clip.
    /// </summary>
    private void InitializeAudio()
    {
        _flightAudio = gameObject.AddComponent<AudioSource>();
        _flightAudio.playOnAwake = false;
        _flightAudio.spatialBlend = 1f;
        _flightAudio.minDistance = 15f;
        _flightAudio.maxDistance = 180f;
        _flightAudio.rolloffMode = AudioRolloffMode.Linear;
        _doorAudio = gameObject.AddComponent<AudioSource>();
        _doorAudio.playOnAwake = false;
        _doorAudio.spatialBlend = 1f;
        _doorAudio.minDistance = 3f;
        _doorAudio.maxDistance = 35f;
        var start = StartOfRound.Instance;
        if (start != null)
        {
            _arriveClip = start.shipArriveSFX;
            _departClip = start.shipDepartSFX;
            _doorOpenClip = start.openingHangarDoorAudio;
        }

        var sources = GetComponentsInChildren<AudioSource>(true);
        _landClip = sources.FirstOrDefault(a => a.name.Contains(LandingTurbulenceSourceName) && a.clip != null)?.clip;
        _doorCloseClip = _doorOpenClip;
        TryResolveLockerClips(out _lockerOpenClips, out _lockerCloseClips);
        _lockerPropagation.Clear();
        _lockerAudio = ConfigureLockerAudio(_lockers, _lockerPropagation);
        BlacksiteDiagnostics.Log(
            "Audio",
            $"event=lockerSources, lockers={_lockerAudio?.Length ?? 0}, "
            + $"min={LockerAudioMinDistance:0.00}, max={LockerAudioMaxDistance:0.00}, "
            + $"volume={LockerCueVolume:0.00}, "
            + $"openClips={_lockerOpenClips?.Length ?? 0}, "
            + $"closeClips={_lockerCloseClips?.Length ?? 0}");
        foreach (var source in _thrusterAudio)
        {
            for (var parent = source.transform; parent != null && parent != transform; parent = parent.parent)
            {
                parent.gameObject.SetActive(true);
            }

            source.enabled = true;
            source.spatialize = false;
            source.spatialBlend = 1f;
            // Sources named "Ambient" carry farther (18 to 140 m) than the other thruster sources
            // (5 to 35 m).
            source.minDistance = source.name.Contains("Ambient") ? 18f : 5f;
            source.maxDistance = source.name.Contains("Ambient") ? 140f : 35f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.playOnAwake = false;
        }

        InvalidateAnimatorWrites();
    }

    /// <summary>
    /// Adds one non-looping cue source under each locker, with the facility carry profile out to
    /// LockerAudioMaxDistance. Null lockers leave a null entry, so indices still line up with
    /// locker bits.
    /// </summary>
    internal static AudioSource[] ConfigureLockerAudio(
        Animator[] lockers,
        List<ContractAudioPropagation> propagation)
    {
        if (lockers == null)
        {
            return Array.Empty<AudioSource>();
        }

        var sources = new AudioSource[lockers.Length];
        for (int index = 0; index < lockers.Length; index++)
        {
            if (lockers[index] == null)
            {
                continue;
            }

            var cue = new GameObject("BlacksiteLockerAudio" + index);
            cue.transform.SetParent(lockers[index].transform, false);
            var source = cue.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = false;
            var link = ContractSpatialAudio.ApplyFacilityCarryProfile(
                source,
                LockerAudioMaxDistance);
            if (link != null)
            {
                propagation?.Add(link);
            }

            sources[index] = source;
        }

        return sources;
    }

    /// <summary>
    /// Finds the first AnimatedObjectTrigger under the elevator whose name contains StorageCloset,
    /// ignoring case. Open clips come from its non-null true-state audios, or else its audio
    /// source's clip. Close clips come from its false-state audios, or else reuse the open clips.
    /// It returns true only when some open clip exists.
    /// </summary>
    internal static bool TryResolveLockerClips(out AudioClip[] open, out AudioClip[] close)
    {
        static AudioClip[] Live(AudioClip[] clips)
            => clips?.Where(clip => clip != null).ToArray();

        open = close = null;
        var elevator = StartOfRound.Instance?.elevatorTransform;
        if (elevator == null)
        {
            return false;
        }

        AnimatedObjectTrigger cabinet = null;
        foreach (var trigger in elevator.GetComponentsInChildren<AnimatedObjectTrigger>(true))
        {
            if (trigger != null && trigger.name.IndexOf("StorageCloset", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                cabinet = trigger;
                break;
            }
        }

        if (cabinet == null)
        {
            return false;
        }

        open = Live(cabinet.boolTrueAudios);
        if (open == null || open.Length == 0)
        {
            var source = cabinet.thisAudioSource;
            if (source != null && source.clip != null)
            {
                open = new[] { source.clip };
            }
        }

        close = Live(cabinet.boolFalseAudios);
        if (close == null || close.Length == 0)
        {
            close = open;
        }

        return open != null && open.Length > 0;
    }

    /// <summary>
    /// Gathers the clips this ship plays from StartOfRound and the storage closet, for callers that
    /// preload them.
    /// </summary>
    internal static void CollectVanillaAudioClips(List<AudioClip> into)
    {
        var start = StartOfRound.Instance;
        if (start != null)
        {
            into.Add(start.shipArriveSFX);
            into.Add(start.shipDepartSFX);
            into.Add(start.openingHangarDoorAudio);
        }

        if (TryResolveLockerClips(out var open, out var close))
        {
            into.AddRange(open);
            into.AddRange(close);
        }
    }

    /// <summary>
    /// Gathers the clips of hull sources whose names mark them as landing turbulence or thruster
    /// sources.
    /// </summary>
    internal static void CollectHullAudioClips(GameObject hull, List<AudioClip> into)
    {
        foreach (var source in hull.GetComponentsInChildren<AudioSource>(true))
        {
            if (source.clip != null
                && (source.name.Contains(LandingTurbulenceSourceName) ||
                    source.name.Contains(ThrusterSourceName)))
            {
                into.Add(source.clip);
            }
        }
    }

    /// <summary>
    /// Plays one-shot cues for changes in replicated state. A phase change voices arrival,
    /// departure or, after the first frame, a ground landing. A door flip voices open or close.
    /// Each changed locker bit voices a random clip. It does nothing until stage 1 has created the
    /// flight source.
    /// </summary>
    private void ApplyAudio()
    {
        using (var scope = new MoonContractTimingScope("Blacksite.Ship.Audio.Lockers"))
        {
            for (int index = 0; index < _lockerPropagation.Count; index++)
            {
                _lockerPropagation[index]?.Tick();
            }
        }

        if (_flightAudio == null)
        {
            return;
        }

        if (!_audioInitialized || _audiblePhase != Phase)
        {
            var clip = Phase == BlacksiteShipPhase.Inbound
                ? _arriveClip
                : Phase == BlacksiteShipPhase.Departing
                    ? _departClip
                    : Phase == BlacksiteShipPhase.Landed && _audioInitialized && !IsHovering
                        ? _landClip
                        : null;
            if (clip != null)
            {
                using var scope = new MoonContractTimingScope("Blacksite.Ship.Audio.Flight");
                _flightAudio.PlayOneShot(clip, 0.8f);
            }

            _audiblePhase = Phase;
        }

        if (_audioInitialized && _visualDoorOpen != DoorsOpen)
        {
            var clip = DoorsOpen ? _doorOpenClip : _doorCloseClip;
            if (clip != null)
            {
                using var scope = new MoonContractTimingScope("Blacksite.Ship.Audio.Door");
                _doorAudio.PlayOneShot(clip, 0.7f);
            }
        }

        if (_audioInitialized && _audibleLockers != _lockerDoors.Value && _lockerAudio != null)
        {
            using var scope = new MoonContractTimingScope("Blacksite.Ship.Audio.LockerCues");
            // Example: heard 0b01 and now 0b10 gives changed 0b11. Locker 0 plays a close clip and
            // locker 1 plays an open clip.
            int changed = _audibleLockers ^ _lockerDoors.Value;
            for (int index = 0; index < _lockerAudio.Length; index++)
            {
                if ((changed & (1 << index)) == 0)
                {
                    continue;
                }

                var clips = (_lockerDoors.Value & (1 << index)) != 0 ? _lockerOpenClips : _lockerCloseClips;
                var source = _lockerAudio[index];
                if (source == null || clips == null || clips.Length == 0)
                {
                    continue;
                }

                var clip = clips[UnityEngine.Random.Range(0, clips.Length)];
                if (clip == null)
                {
                    continue;
                }

                source.PlayOneShot(clip, LockerCueVolume);
            }
        }

        _audibleLockers = _lockerDoors.Value;
        _audioInitialized = true;
    }

    /// <summary>
    /// Starts the async ship nav bake and marks the deck bake as running.
    /// </summary>
    private void BeginNavigationBuild()
    {
        using var hitchScope = BlacksiteHitchTracer.Scope(BlacksiteHitchScope.TouchdownNavigation);
        _navigationBuild = BlacksiteShipNavigation.BeginBuild(transform, _door != null ? _door.transform : null, out _navigationData);
        _deckBake = BlacksiteDeckBake.Baking;
        _bakeBegan = Time.time;
    }

    /// <summary>
    /// Touchdown half of the bake. It adds the baked nav data and links the drop, plus the ladder
    /// when the access has one.
    /// </summary>
    private void FinishNavigation()
    {
        using var hitchScope = BlacksiteHitchTracer.Scope(BlacksiteHitchScope.TouchdownNavigation);
        _navigationBuild = null;
        using (var scope = new MoonContractTimingScope("Blacksite.Touchdown.NavMeshAdd"))
        {
            _navigation = NavMesh.AddNavMeshData(_navigationData);
        }

        using (var scope = new MoonContractTimingScope("Blacksite.Touchdown.ConnectLinks"))
        {
            ConnectAccessLinks(HasLadder);
        }

        ContractsBootstrap.Log?.LogInfo(
            $"[MoonContracts.Blacksite] Independent ship navigation added after a {Time.time - _bakeBegan:0.00}s bake; "
            + $"moon access links={_links.Count} (drop={(_links.Count > 0 ? 1 : 0)}, ladders={(_ladderLinked ? 1 : 0)}), "
            + $"boarding={BoardingPosition}; crew navmesh retained.");
    }

    /// <summary>
    /// Rebuilds the moon access links from scratch, so repeated calls never stack duplicate links.
    /// The mount is passed as a world point and the ladder top as a ship-local point.
    /// </summary>
    private void ConnectAccessLinks(bool ladder)
    {
        ReleaseLinks();
        var transform = this.transform;
        var drop = DropLandingPosition;
        var mount = ladder && HasLadder
            ? LadderMountPosition
            : (Vector3?)null;
        var top = ladder && HasLadder
            ? (Vector3?)_ladderTopLocal.Value
            : null;
        _links.AddRange(BlacksiteShipNavigation.ConnectAccess(
            transform, drop, mount, top));
        // The ladder counts as linked only when ConnectAccess returned more than the drop link.
        _ladderLinked = ladder && HasLadder && _links.Count > 1;
    }

    private void ReleaseLinks()
    {
        foreach (var link in _links)
        {
            if (link.valid)
            {
                link.Remove();
            }
        }

        _links.Clear();
        _ladderLinked = false;
    }

    /// <summary>
    /// Tears down ship navigation: links, a running bake, the added nav data and the baked asset.
    /// The bake state returns to None so a later arrival bakes again.
    /// </summary>
    private void ReleaseNavigation()
    {
        ReleaseLinks();
        if (_navigationBuild != null && !_navigationBuild.isDone && _navigationData != null)
        {
            NavMeshBuilder.Cancel(_navigationData);
        }

        _navigationBuild = null;
        _deckBake = BlacksiteDeckBake.None;
        if (_navigation.valid)
        {
            _navigation.Remove();
        }

        if (_navigationData != null)
        {
            UnityEngine.Object.Destroy(_navigationData);
        }

        _navigationData = null;
    }

    /// <summary>
    /// The crate is despawned with the ship only while it sits aboard (motion 3); a crate parked on
    /// the moon stays.
    /// </summary>
    public override void OnNetworkDespawn()
    {
        if (IsServer &&
            _cargoMotion.Value == 3 &&
            CargoContainer != null &&
            CargoContainer.NetworkObject.IsSpawned)
        {
            CargoContainer.NetworkObject.Despawn();
        }

        if (IsServer)
        {
            _mission?.Objectives?.ReleaseWitnessHoldsServer();
        }

        ReleaseNavigation();
        ReleaseRappel();
        base.OnNetworkDespawn();
    }

    private Transform _hoverVisualRoot;

    private float _hoverBlend;

    /// <summary>
    /// Pairs a hull mesh with its hover copy and the enabled state the source had when the copy was
    /// made.
    /// </summary>
    private sealed class HoverMesh
    {
        internal MeshRenderer Source;

        internal MeshRenderer Copy;

        internal bool Enabled;
    }

    private readonly List<HoverMesh> _hoverMeshes = new();

    /// <summary>
    /// Fakes a gentle hover wobble on grounded hover landings. The first time, it builds
    /// render-only copies of the hull meshes, skipping flames and ropes. It then blends the copies
    /// in and hides the sources, poses each copy with a small tilt and sway, and hands back to the
    /// sources once the blend reaches zero.
    /// </summary>
    private void ApplyHoverVisual()
    {
        bool active = IsHovering && IsGrounded;
        if (!active && _hoverVisualRoot == null)
        {
            return;
        }

        if (_hoverVisualRoot == null)
        {
            var meshes = GetComponentsInChildren<MeshRenderer>(true);
            _hoverVisualRoot = new GameObject("HoverPresentation").transform;
            _hoverVisualRoot.SetParent(transform, false);
            foreach (var source in meshes)
            {
                var filter = source.GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null ||
                    source.name.Contains("Flame") ||
                    source.GetComponentInParent<BlacksiteRopeVisual>() != null)
                {
                    continue;
                }

                var copy = new GameObject(source.name) { layer = source.gameObject.layer };
                copy.transform.SetParent(_hoverVisualRoot, false);
                copy.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                var renderer = copy.AddComponent<MeshRenderer>();
                renderer.sharedMaterials = source.sharedMaterials;
                renderer.shadowCastingMode = source.shadowCastingMode;
                renderer.receiveShadows = source.receiveShadows;
                _hoverMeshes.Add(new HoverMesh
                {
                    Source = source,
                    Copy = renderer,
                    Enabled = source.enabled,
                });
            }
        }

        // The blend moves at 2 per second, so a full fade in or out takes 0.5 s.
        _hoverBlend = Mathf.MoveTowards(
            _hoverBlend, active ? 1f : 0f, Time.deltaTime * 2f);
        // Server time drives the wobble, so all peers show the same motion. At full blend the ship
        // pitches up to 0.30 and rolls up to 0.45 degrees and bobs by 0.045 m.
        float time = (float)CargoNow;
        var tilt = Quaternion.Euler(
            Mathf.Sin(time * 0.73f) * 0.30f * _hoverBlend,
            0f,
            Mathf.Sin(time * 0.91f) * 0.45f * _hoverBlend);
        var sway = Vector3.up * (Mathf.Sin(time * 1.05f) * 0.045f * _hoverBlend);
        foreach (var mesh in _hoverMeshes)
        {
            if (mesh.Source == null || mesh.Copy == null)
            {
                continue;
            }

            bool hide = mesh.Source.forceRenderingOff;
            if (mesh.Copy.forceRenderingOff != hide)
            {
                mesh.Copy.forceRenderingOff = hide;
            }

            // Sources and copies never both render: sources return only at zero blend, and copies
            // show only while their source is active.
            mesh.Source.enabled = _hoverBlend == 0f && mesh.Enabled;
            mesh.Copy.enabled = _hoverBlend > 0f && mesh.Enabled && mesh.Source.gameObject.activeInHierarchy;
            var local = transform.InverseTransformPoint(mesh.Source.transform.position);
            // Each copy's ship-local offset is rotated by the tilt about the ship origin and
            // shifted by the sway. The tilt is also applied to the copy's orientation within the
            // ship frame.
            mesh.Copy.transform.SetPositionAndRotation(
                transform.TransformPoint(tilt * local + sway),
                transform.rotation * tilt * Quaternion.Inverse(transform.rotation) * mesh.Source.transform.rotation);
            var scale = mesh.Source.transform.lossyScale;
            var rootScale = _hoverVisualRoot.lossyScale;
            // Dividing by the root's scale keeps each copy at its source's world scale.
            mesh.Copy.transform.localScale = new Vector3(
                scale.x / rootScale.x,
                scale.y / rootScale.y,
                scale.z / rootScale.z);
        }
    }

    /// <summary>
    /// Replicated seat list. The local dictionaries are rebuilt from it whenever it changes.
    /// </summary>
    private NetworkList<BlacksitePassengerSeat> _passengerSeatList;

    private void Awake()
    {
        // Created in Awake, before the object spawns. Any change marks the local seat cache dirty.
        _passengerSeatList = new NetworkList<BlacksitePassengerSeat>();
        _passengerSeatList.OnListChanged += NotePassengerSeatsChanged;
    }

    private void NotePassengerSeatsChanged(NetworkListEvent<BlacksitePassengerSeat> change)
    {
        _passengerSeatsDirty = true;
    }

    private readonly Dictionary<ulong, Vector3> _passengerSeats = new();

    private readonly Dictionary<ulong, EnemyAI> _passengerBodies = new();

    private readonly List<ulong> _passengerSweep = new();

    private bool _passengerSeatsDirty = true;

    internal int PassengerCount => _passengerSeats.Count;

    internal bool IsPassenger(ulong id) => _passengerSeats.ContainsKey(id);

    /// <summary>
    /// Seats a passenger at the point where it currently stands, stored ship-local so it rides with
    /// the ship. An already seated id keeps its first seat and only refreshes the cached body. New
    /// seats are appended to the replicated list.
    /// </summary>
    internal Vector3 SeatPassengerServer(ulong id, EnemyAI body, Vector3 standing)
    {
        if (body != null)
        {
            _passengerBodies[id] = body;
        }

        if (_passengerSeats.TryGetValue(id, out var seat))
        {
            return transform.TransformPoint(seat);
        }

        var local = transform.InverseTransformPoint(standing);
        _passengerSeats[id] = local;
        if (IsSpawned && IsServer && _passengerSeatList != null)
        {
            _passengerSeatList.Add(new BlacksitePassengerSeat
            {
                ObjectId = id,
                LocalSeat = local,
            });
        }

        BlacksiteDiagnostics.Log("Extraction",
            $"event=passenger, object={id}, action=seated, local={BlacksiteDiagnosticFormat.V(local)}"
            + $", aboard={_passengerSeats.Count}");
        return transform.TransformPoint(local);
    }

    /// <summary>
    /// Removes a passenger both locally and from the replicated list. Duplicates in the list are
    /// removed too, and the release is logged only if something was removed.
    /// </summary>
    internal void ReleasePassengerServer(ulong id)
    {
        bool known = _passengerSeats.Remove(id);
        _passengerBodies.Remove(id);
        if (IsSpawned && IsServer && _passengerSeatList != null)
        {
            for (int index = _passengerSeatList.Count - 1; index >= 0; index--)
            {
                if (_passengerSeatList[index].ObjectId == id)
                {
                    _passengerSeatList.RemoveAt(index);
                    known = true;
                }
            }
        }

        if (known)
        {
            BlacksiteDiagnostics.Log(
                "Extraction",
                $"event=passenger, object={id}, action=released, aboard={_passengerSeats.Count}");
        }
    }

    /// <summary>
    /// Builds a walk from the ladder or drop top through the door and aisle to the member's
    /// reserved seat. It fails without a reservation or when any leg has no route.
    /// </summary>
    internal bool TryDeckRoute(
        EnemyAI member, Vector3 top, out Vector3[] deck, out string reason)
    {
        deck = null;
        // BoardingSlot runs first so a seat is reserved. A fallback to the shared boarding point
        // leaves no reservation, which fails the next check.
        var slot = BoardingSlot(member);
        var door = ApproachPosition;
        if (!_reservedBoardingSeats.ContainsKey(member))
        {
            reason = "no reserved seat";
            return false;
        }

        var aisle = BlacksiteShipNavigation.SeatApproach(transform, slot);
        int mask = StartOfRound.Instance != null
            ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
        var route = new List<Vector3>();
        if (!DeckLeg(member.transform, top, door, mask, route, "top to door",
                out reason)
            || !DeckLeg(member.transform, door, aisle, mask, route, "door to aisle",
                out reason)
            || !DeckLeg(member.transform, aisle, slot, mask, route, "aisle to seat",
                out reason))
        {
            return false;
        }

        // The last walked point is swapped for the exact slot, so the route ends precisely on the
        // seat.
        if (route.Count > 0)
        {
            route.RemoveAt(route.Count - 1);
        }

        route.Add(slot);
        deck = route.ToArray();
        return true;
    }

    /// <summary>
    /// Appends one walked leg to the route. The first point of each leg is skipped, because it
    /// repeats where the previous leg ended; the route's own first point therefore follows the top.
    /// </summary>
    private static bool DeckLeg(
        Transform actor,
        Vector3 from,
        Vector3 to,
        int mask,
        List<Vector3> route,
        string leg,
        out string reason)
    {
        if (!BlacksiteLandingGeometry.WalkRoute(
                actor, from, to, mask, out var part, out reason, false))
        {
            reason = leg + ": " + reason;
            return false;
        }

        for (int waypoint = 1; waypoint < part.Length; waypoint++)
        {
            route.Add(part[waypoint]);
        }

        return true;
    }

    internal void ReleaseBoardingSlot(EnemyAI member)
    {
        _reservedBoardingSeats.Remove(member);
    }

    /// <summary>
    /// Reserved seats are kept in ship-local coordinates, keyed by member.
    /// </summary>
    private readonly Dictionary<EnemyAI, Vector3> _reservedBoardingSeats = new();

    /// <summary>
    /// Runs every LateUpdate on every peer. It refreshes seats from the replicated list and pins
    /// each resolvable passenger body to its seat's current world position. Ids whose objects
    /// cannot be found are swept from the body cache.
    /// </summary>
    internal void ApplyPassengers()
    {
        RebuildPassengerSeats();
        if (_passengerSeats.Count == 0)
        {
            return;
        }

        _passengerSweep.Clear();
        foreach (var passenger in _passengerSeats)
        {
            var body = ResolvePassengerBody(passenger.Key);
            if (body == null)
            {
                continue;
            }

            var world = transform.TransformPoint(passenger.Value);
            // Bodies within 1 mm of the seat (a squared distance of 1e-6) are left alone, to avoid
            // redundant transform writes.
            if ((body.transform.position - world).sqrMagnitude > 0.000001f)
            {
                body.transform.position = world;
            }
        }

        for (int index = 0; index < _passengerSweep.Count; index++)
        {
            _passengerBodies.Remove(_passengerSweep[index]);
        }
    }

    /// <summary>
    /// Copies the replicated list into the local dictionary only after a change, then drops cached
    /// bodies whose ids are no longer seated.
    /// </summary>
    private void RebuildPassengerSeats()
    {
        if (!_passengerSeatsDirty)
        {
            return;
        }

        _passengerSeatsDirty = false;
        if (!IsSpawned || _passengerSeatList == null)
        {
            return;
        }

        _passengerSeats.Clear();
        for (int index = 0; index < _passengerSeatList.Count; index++)
        {
            var seat = _passengerSeatList[index];
            _passengerSeats[seat.ObjectId] = seat.LocalSeat;
        }

        _passengerSweep.Clear();
        foreach (var entry in _passengerBodies)
        {
            if (!_passengerSeats.ContainsKey(entry.Key))
            {
                _passengerSweep.Add(entry.Key);
            }
        }

        for (int index = 0; index < _passengerSweep.Count; index++)
        {
            _passengerBodies.Remove(_passengerSweep[index]);
        }
    }

    /// <summary>
    /// Resolves a passenger's body from the cache or the object manifest. Failures are queued in
    /// _passengerSweep, so ApplyPassengers retries them on later frames.
    /// </summary>
    private EnemyAI ResolvePassengerBody(ulong id)
    {
        if (_passengerBodies.TryGetValue(id, out var cached)
            && cached != null)
        {
            return cached;
        }

        var body = BlacksiteObjectiveManifestController
            .Resolve(id)?.GetComponent<EnemyAI>();
        if (body != null)
        {
            _passengerBodies[id] = body;
        }
        else
        {
            _passengerSweep.Add(id);
        }

        return body;
    }

    /// <summary>
    /// Lets the lift-off and doorway probes ignore seated passengers.
    /// </summary>
    private bool IsPassengerCollider(Collider collider)
    {
        if (_passengerSeats.Count == 0 ||
            collider == null)
        {
            return false;
        }

        var body = collider.GetComponentInParent<EnemyAI>();
        return body != null && IsPassenger(body.NetworkObjectId);
    }

    /// <summary>
    /// Set by the server while the crate, a squad member or a player occupies the cable. Every peer
    /// uses it to lock the player cable trigger and pose the rope.
    /// </summary>
    private readonly NetworkVariable<bool> _cableReserved =
        new(writePerm: NetworkVariableWritePermission.Server);

    private readonly NetworkVariable<Vector3> _rendezvous =
        new(writePerm: NetworkVariableWritePermission.Server);

    /// <summary>
    /// ulong.MaxValue means no crate has spawned. CargoContainer resolves the live object from this
    /// id.
    /// </summary>
    private readonly NetworkVariable<ulong> _cargoContainerId =
        new(ulong.MaxValue, writePerm: NetworkVariableWritePermission.Server);

    private readonly NetworkVariable<Vector3> _cargoFrom =
        new(writePerm: NetworkVariableWritePermission.Server);

    private readonly NetworkVariable<Vector3> _cargoGround =
        new(writePerm: NetworkVariableWritePermission.Server);

    private readonly NetworkVariable<double> _cargoMotionAt =
        new(writePerm: NetworkVariableWritePermission.Server);

    /// <summary>
    /// Crate cable state. In this file, 3 means aboard on the deck, 1 means being lowered, 2 means
    /// being raised, and 0 means standing on the ground. Other values come from
    /// BlacksiteCablePhase.Unhook and Rehook.
    /// </summary>
    private readonly NetworkVariable<byte> _cargoMotion =
        new(writePerm: NetworkVariableWritePermission.Server);

    private readonly NetworkVariable<byte> _extractionStep =
        new(writePerm: NetworkVariableWritePermission.Server);

    /// <summary>
    /// Hook trip inputs. _hookObject is MaxValue when the hook is idle and _hookSlot is -1. The
    /// target is stored ship-local, so the set-down point follows the ship.
    /// </summary>
    private readonly NetworkVariable<ulong> _hookObject =
        new(ulong.MaxValue, writePerm: NetworkVariableWritePermission.Server);

    private readonly NetworkVariable<Vector3> _hookFrom =
        new(writePerm: NetworkVariableWritePermission.Server);

    private readonly NetworkVariable<Vector3> _hookTargetLocal =
        new(writePerm: NetworkVariableWritePermission.Server);

    private readonly NetworkVariable<double> _hookMotionAt =
        new(writePerm: NetworkVariableWritePermission.Server);

    private readonly NetworkVariable<int> _hookSlot =
        new(-1, writePerm: NetworkVariableWritePermission.Server);

    private readonly NetworkVariable<byte> _hookKind =
        new(writePerm: NetworkVariableWritePermission.Server);

    private Quaternion _hookRotation = Quaternion.identity;

    /// <summary>
    /// Crate layout: 0 is undecided, 1 is a ground site chosen, 2 is kept or brought back aboard.
    /// </summary>
    private readonly NetworkVariable<byte> _cargoLayout =
        new(writePerm: NetworkVariableWritePermission.Server);

    private GameObject _rappelRoot;

    private InteractTrigger _rappelTrigger;

    private Transform _rappelBottom;

    private Transform _rappelTop;

    private Transform _rappelPlane;

    private Transform _rappelHorizontal;

    private BlacksiteRopeVisual _rappelCable;

    /// <summary>
    /// Extension of the rappel cable, from 0 (stowed) to 1 (fully out), animated on each peer.
    /// </summary>
    private float _cableExtension;

    private float _extractionStepAt;

    private Transform _cableHook;

    private BlacksiteShipPhase _lastRendezvousPhase;

    private float _nextStationHoldLog;

    private BlacksiteWait _shipReadyWait;

    private float _nextDepartureRefusedLog;

    private bool _wentOffsite;

    private float _nextRendezvousCheck;

    private float _nextCargoDeploy;

    private int _cargoAttempt;

    private Vector3 _cargoFootCenter;

    private Vector3 _cargoFootHalf;

    private Vector3 _cargoHookLocal;

    /// <summary>
    /// Speed along every cable path, in metres per second.
    /// </summary>
    private const float ContainerTravelSpeed = 9f;

    /// <summary>
    /// Set whenever the crate has requested the lane, admitted or not, so ReleaseCargoCableLane
    /// sends a release exactly when one is owed.
    /// </summary>
    private bool _cargoCableClaim;

    internal bool CargoUsesCable =>
        IsHovering && HasCargoContainer && BlacksiteCablePhase.OnCable(_cargoMotion.Value);

    internal bool CargoBlocksPersonnelCable =>
        IsHovering && HasCargoContainer && BlacksiteCablePhase.BlocksPersonnel(_cargoMotion.Value);

    private bool HasCargoContainer => _cargoContainerId.Value != ulong.MaxValue;

    /// <summary>
    /// True while a living player is climbing within 1.1 m of the cable column. Vertically, this
    /// spans from 1 m below the drop point up to 3 m in ship-local height.
    /// </summary>
    internal bool RappelUsedByPlayer
    {
        get
        {
            if (!IsHovering || StartOfRound.Instance == null)
            {
                return false;
            }

            foreach (var player in StartOfRound.Instance.allPlayerScripts)
            {
                if (player == null || player.isPlayerDead || !player.isClimbingLadder)
                {
                    continue;
                }

                var local = transform.InverseTransformPoint(player.transform.position);
                if (Mathf.Abs(local.x) < 1.1f
                    && Mathf.Abs(local.z - BlacksiteRappelGeometry.CableTopLocal.z) < 1.1f
                    && local.y >= Access.DropLandingLocal.y - 1f
                    && local.y <= 3f)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Shows the rappel cable only on hover landings. The cable extends at 2.5 per second while
    /// grounded and retracts otherwise. Its anchors and trigger follow the replicated access, and
    /// the trigger locks while someone else holds the cable.
    /// </summary>
    private void ApplyRappel()
    {
        if (!IsHovering)
        {
            if (_rappelRoot != null)
            {
                _rappelRoot.SetActive(false);
            }

            return;
        }

        if (_rappelRoot == null)
        {
            CreateRappel();
        }

        bool deployed = IsGrounded;
        _cableExtension = Mathf.MoveTowards(
            _cableExtension, deployed ? 1f : 0f, Time.deltaTime * 2.5f);
        _rappelRoot.SetActive(deployed || _cableExtension > 0f);
        _rappelTrigger.gameObject.SetActive(deployed);
        if (_cableExtension <= 0f)
        {
            return;
        }

        // Only the server decides the reservation. Clients read it to lock the trigger and style
        // the rope.
        if (IsServer)
        {
            _cableReserved.Value = CargoBlocksPersonnelCable
                || Ladder.HasOccupant(Time.time)
                || RappelUsedByPlayer;
        }

        var andon = Access;
        _rappelBottom.localPosition = andon.DropLandingLocal;
        _rappelTop.localPosition = andon.LadderTopLocal;
        _rappelHorizontal.localPosition = BlacksiteRappelGeometry.CableTopLocal;
        // The player node is moved only while no one climbs, so a climber's position is never
        // yanked.
        if (!_rappelTrigger.usingLadder)
        {
            _rappelPlane.localPosition =
                andon.DropLandingLocal + Vector3.up * 0.3f;
        }

        var carried = andon.DropLandingLocal + Vector3.up * 0.15f;
        // While the crate hangs on the cable, the rope ends at the crate's hook point instead of
        // just above the drop point.
        if (CargoContainer != null && CargoBlocksPersonnelCable)
        {
            carried = transform.InverseTransformPoint(
                CargoContainer.transform.TransformPoint(_cargoHookLocal));
        }

        _rappelCable.Pose(
            BlacksiteRappelDavit.CableAnchor,
            carried,
            (float)CargoNow,
            _cableExtension,
            _cableReserved.Value);
        var trigger = _rappelTrigger.GetComponent<BoxCollider>();
        // The trigger spans from the drop point up to 2 m above the deck. Example: with a drop y
        // of -3.875, the centre y is -0.94 and the height 5.875, covering -3.875 to 2.0.
        trigger.center = new Vector3(
            0f,
            andon.DropLandingLocal.y * 0.5f + 1f,
            BlacksiteRappelGeometry.CableTopLocal.z);
        trigger.size = new Vector3(
            0.65f,
            -andon.DropLandingLocal.y + 2f,
            0.65f);
        // A player already on the cable keeps the interaction, so they can still get off while it
        // is reserved.
        _rappelTrigger.interactable =
            !_cableReserved.Value || _rappelTrigger.usingLadder;
    }

    /// <summary>
    /// Builds the rappel hierarchy. The ladder anchors face backwards (180 degrees about y), and
    /// the interaction box carries a ladder-style trigger.
    /// </summary>
    private void CreateRappel()
    {
        Transform Anchor(string name)
        {
            var t = new GameObject(name).transform;
            t.SetParent(_rappelRoot.transform, false);
            t.localRotation = Quaternion.Euler(0f, 180f, 0f);
            return t;
        }

        _rappelRoot = new GameObject("BlacksiteRappel");
        _rappelRoot.transform.SetParent(transform, false);
        _rappelBottom = Anchor("CableBottom");
        _rappelTop = Anchor("CableTop");
        _rappelPlane = Anchor("CablePlayer");
        _rappelHorizontal = Anchor("CableColumn");
        var cableObject = new GameObject("Cable");
        cableObject.transform.SetParent(_rappelRoot.transform, false);
        _rappelCable = cableObject.AddComponent<BlacksiteRopeVisual>();
        _rappelCable.Initialize(0.034f);
        var trigger = Anchor("CableInteraction");
        trigger.localRotation = Quaternion.identity;
        int interactLayer = LayerMask.NameToLayer("InteractableObject");
        trigger.gameObject.layer = interactLayer < 0 ? 9 : interactLayer;
        trigger.gameObject.tag = "InteractTrigger";
        trigger.gameObject.AddComponent<BoxCollider>().isTrigger = true;
        _rappelTrigger = trigger.gameObject.AddComponent<InteractTrigger>();
        InteractTriggerSetup.ConfigureCommonTrigger(_rappelTrigger, false, 0f);
        _rappelTrigger.isLadder = true;
        InteractPrompt.Set(_rappelTrigger, "Climb cable");
        _rappelTrigger.disabledHoverTip = "[ Cable in use ]";
        _rappelTrigger.bottomOfLadderPosition = _rappelBottom;
        _rappelTrigger.topOfLadderPosition = _rappelTop;
        _rappelTrigger.ladderPlayerPositionNode = _rappelPlane;
        _rappelTrigger.ladderHorizontalPosition = _rappelHorizontal;
    }

    private void ReleaseRappel()
    {
        ReleaseCargoCableLane();
        if (_rappelRoot != null)
        {
            Destroy(_rappelRoot);
        }
    }

    internal byte CargoMotion => _cargoMotion.Value;

    internal BlacksiteExtractionStep ExtractionStep =>
        (BlacksiteExtractionStep)_extractionStep.Value;

    internal bool HookBusy => _hookObject.Value != ulong.MaxValue;

    internal bool CableHolds(ulong objectId) =>
        objectId != ulong.MaxValue && _hookObject.Value == objectId;

    /// <summary>
    /// Payloads never ride the hook anchor. Other kinds do while the hook's slot and kind match.
    /// </summary>
    private bool HookCarries(int slot, BlacksiteObjectiveKind kind)
        => HookBusy
           && kind != BlacksiteObjectiveKind.Payload
           && _hookSlot.Value == slot
           && _hookKind.Value == (byte)kind;

    private Transform CableHookAnchor
    {
        get
        {
            if (_cableHook == null)
            {
                _cableHook = new GameObject("BlacksiteCableHook").transform;
                _cableHook.SetParent(transform, false);
            }

            return _cableHook;
        }
    }

    internal BlacksiteDepartureVerdict DepartureVerdict { get; private set; }

    internal Vector3 RendezvousPosition => _rendezvous.Value;

    /// <summary>
    /// During a return with the ship grounded, the squad rallies at the boarding point; otherwise
    /// at the rendezvous.
    /// </summary>
    internal Vector3 MissionRallyPosition =>
        IsGrounded && _mission != null && _mission.Objectives.Returning
            ? BoardingPosition
            : RendezvousPosition;

    /// <summary>
    /// Resolves the crate lazily from its replicated id, so it also works on clients. The first
    /// resolve measures the footprint from the prefab when loaded, otherwise from the instance.
    /// </summary>
    internal ShadowRaidCargoCrate CargoContainer
    {
        get
        {
            if (_cargoContainer == null && _cargoContainerId.Value != ulong.MaxValue)
            {
                var networkObject = BlacksiteObjectiveManifestController
                    .Resolve(_cargoContainerId.Value);
                _cargoContainer = networkObject?.GetComponent<ShadowRaidCargoCrate>();
                if (_cargoContainer != null)
                {
                    MeasureCargo(
                        ContractAssetLoader.BlacksiteCratePrefab
                        ?? _cargoContainer.gameObject);
                }
            }

            return _cargoContainer;
        }
    }

    private ShadowRaidCargoCrate _cargoContainer;

    internal bool CargoReadyForDeparture =>
        _mission == null || BlacksiteExtractionSequence.BoardingOpen(ExtractionStep);

    /// <summary>
    /// Precedence groups this as: the hook is busy, or the crate is absent or aboard while cargo is
    /// still owed.
    /// </summary>
    bool ExtractionCargoPending => HookBusy
        || (!HasCargoContainer || _cargoMotion.Value == 3)
           && _mission.Objectives.AnyCargoOwed;

    internal bool ContainerOnGround =>
        CargoContainer != null
        && BlacksiteCablePhase.OnMoon(_cargoMotion.Value)
        && _cargoLayout.Value == 1;

    internal bool CargoRetained => _cargoLayout.Value == 2;

    internal bool CargoRetainedAboard =>
        CargoRetained && CargoContainer != null && _cargoMotion.Value == 3;

    /// <summary>
    /// A loading point 1.25 m outward horizontally from the kept crate, snapped to the nav mesh
    /// within 0.64 m when possible. Without a crate it falls back to the boarding point.
    /// </summary>
    internal Vector3 RetainedCargoLoadingPosition
    {
        get
        {
            var container = CargoContainer;
            if (container == null)
            {
                return BoardingPosition;
            }

            var outward = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
            var target = container.transform.position + outward * 1.25f;
            return NavMesh.SamplePosition(target, out var hit, 0.64f, 8)
                ? hit.position
                : target;
        }
    }

    internal bool CargoLayoutReady =>
        _cargoLayout.Value != 0;

    /// <summary>
    /// While the crate is on the moon, squads load at a point derived from its ground position;
    /// otherwise they use the rendezvous.
    /// </summary>
    internal Vector3 CargoLoadingPosition =>
        CargoContainer == null || !BlacksiteCablePhase.OnMoon(_cargoMotion.Value)
            ? RendezvousPosition
            : BlacksiteCargoLayout.LoadingPoint(
                _cargoGround.Value, _landingRotation, IsHovering);

    /// <summary>
    /// Requests the shared lane under the crate's id and reports whether it was admitted. The claim
    /// flag is set either way.
    /// </summary>
    private bool TryHoldCargoCableLane(float now, out BlacksiteBrokerVerdict verdict)
    {
        verdict = default;
        if (!HasCargoContainer)
        {
            return false;
        }

        BindAccessQueues();
        verdict = Ladder.RequestVerdict(_cargoContainerId.Value, now);
        _cargoCableClaim = true;
        return verdict.Admitted;
    }

    private void ReleaseCargoCableLane()
    {
        if (!_cargoCableClaim)
        {
            return;
        }

        _cargoCableClaim = false;
        if (HasCargoContainer)
        {
            Ladder.Release(_cargoContainerId.Value);
        }
    }

    private static string CableLaneRefusal(in BlacksiteBrokerVerdict rope) =>
        $"the cable lane refused the cache ({rope.Reason}); "
        + $"waited {rope.WaitedFor:0.0}s, place {rope.Place}";

    private string _cableWaitReported;

    private float _nextCableWaitLog;

    /// <summary>
    /// Logs a cable wait. The same reason is repeated only after 5 s, while a new reason logs at
    /// once.
    /// </summary>
    private void NoteCableWait(string what, string why)
    {
        if (_cableWaitReported == why && Time.time < _nextCableWaitLog)
        {
            return;
        }

        _cableWaitReported = why;
        _nextCableWaitLog = Time.time + 5f;
        BlacksiteDiagnostics.Log(
            "Rendezvous",
            $"{what} waiting on the shared cable: {why}; "
            + $"motion={_cargoMotion.Value}, layout={_cargoLayout.Value}, mode={LandingModeToken}.");
    }

    /// <summary>
    /// Uses the server clock when a NetworkManager exists, so cable trips and hover motion line up
    /// on every peer.
    /// </summary>
    private double CargoNow => NetworkManager != null
        ? NetworkManager.ServerTime.Time
        : Time.timeAsDouble;

    /// <summary>
    /// Creates item anchors inside the crate in a 3 by 3 grid, nine per layer, each layer 0.12 m
    /// higher. Example: slot 10 is at x 0, y 0.60, z -0.2.
    /// </summary>
    internal Transform ContainerSlot(int slot)
    {
        if (CargoContainer == null)
        {
            return null;
        }

        if (!_containerSlots.TryGetValue(slot, out var anchor) || anchor == null)
        {
            anchor = new GameObject("RecoveredItem" + slot).transform;
            anchor.SetParent(CargoContainer.transform, false);
            anchor.localPosition = new Vector3(
                (slot % 3 - 1) * 0.3f,
                0.48f + slot / 9 * 0.12f,
                (slot / 3 % 3 - 1) * 0.2f);
            _containerSlots[slot] = anchor;
        }

        return anchor;
    }

    private readonly Dictionary<int, Transform> _containerSlots = new();

    /// <summary>
    /// Counts a point as in the crate within 1.6 m of a spot 0.5 m above the crate's origin.
    /// </summary>
    internal bool ContainsContainerCargo(Vector3 point) =>
        CargoContainer != null
        && Vector3.Distance(point, CargoContainer.transform.position + Vector3.up * 0.5f) < 1.6f;

    /// <summary>
    /// Server rendezvous tick. It advances the extraction sequence, spawns, lowers, recovers or
    /// retains the crate, moves the hook, flies the station departure, and at most every 0.25 s
    /// updates the departure verdict and starts a pickup return or a station leave.
    /// </summary>
    private void TickRendezvousServer()
    {
        if (_mission == null || !_mission.IsInitialized) return;
        TickExtractionSequenceServer();

        PrepareCargoContainer();
        // After the landing is announced without proven access, the crate stays aboard.
        if (_deploymentNotified && !PassageProven
            && IsGrounded
            && _cargoLayout.Value == 0)
        {
            RetainCargoContainer("the station has no proven personnel access");
        }

        TickCargoLoweringServer();

        if (BlacksiteCablePhase.OnCable(_cargoMotion.Value))
        {
            TryHoldCargoCableLane(Time.time, out _);
            var trip = CargoTripPosition(CargoNow, out bool arrived);
            // On arrival, a lowering trip (1) fixes the ground layout and the crate stands on the
            // ground (0); a raise (2) puts it back aboard (3). Either way the lane is released.
            if (arrived)
            {
                if (_cargoMotion.Value == 1)
                {
                    DecideCargoLayout();
                }

                bool loaded = _cargoMotion.Value == 2;
                _cargoMotion.Value = loaded
                    ? (byte)3
                    : (byte)0;
                ReleaseCargoCableLane();
            }
        }

        var extraction = ExtractionStep;
        // Recovery is allowed only between ShipReady and Departed, exclusive, and then only at
        // PersonnelClimb or once no cargo is owed into the crate.
        bool recoverAllowed = (byte)extraction
                                  is > (byte)BlacksiteExtractionStep.ShipReady
                                  and < (byte)BlacksiteExtractionStep.Departed
            && (extraction == BlacksiteExtractionStep.PersonnelClimb
                || !_mission.Objectives.CargoOwedIntoCrate);
        if (IsGrounded &&
            CargoContainer != null &&
            BlacksiteCablePhase.AtCableFoot(_cargoMotion.Value) &&
            recoverAllowed)
        {
            RecoverCargoContainer();
        }
        else if (!OwesLowering
            && !BlacksiteCablePhase.OnCable(_cargoMotion.Value))
        {
            ReleaseCargoCableLane();
        }

        TickCableHookServer();

        if (Phase == BlacksiteShipPhase.LeavingRendezvous)
        {
            float progress = Mathf.Clamp01((Time.time - _began) / _duration);
            // Leaving the station flies the corridor backwards while thrust rises from 0.4 to 1;
            // at progress 1 the ship goes Offsite.
            _thrust.Value = 0.4f + 0.6f * progress;
            FlyCorridorServer(1f - progress);
            if (progress >= 1f) _phase.Value = (byte)BlacksiteShipPhase.Offsite;
        }

        if (Time.time < _nextRendezvousCheck) return;
        _nextRendezvousCheck = Time.time + 0.25f;
        if (_lastRendezvousPhase == BlacksiteShipPhase.Returning
            && Phase == BlacksiteShipPhase.Landed)
        {
            BlacksiteDiagnostics.Log(
                "Rendezvous", "ship grounded again; mode=" + LandingModeToken);
        }

        _lastRendezvousPhase = Phase;
        TickDepartureVerdictServer(Time.time);

        if (ExtractionStep >= BlacksiteExtractionStep.PickupRequested)
        {
            if (Phase == BlacksiteShipPhase.Offsite)
            {
                _began = Time.time;
                // The return flight lasts 12 s, the value of LockerAudioMaxDistance.
                _duration = LockerAudioMaxDistance;
                _phase.Value = (byte)BlacksiteShipPhase.Returning;
                _thrust.Value = 1f;
                BlacksiteDiagnostics.Log("Rendezvous",
                    "pickup requested; ship returning to station; ground cache and soldiers retained, mode=" + LandingModeToken);
            }

            return;
        }

        // Only a hover landing still on station, announced, and with no soldier deployment pending
        // can be ticked toward leaving.
        if (_wentOffsite || !IsGrounded || !_deploymentNotified) return;

        if (!IsHovering)
        {
            return;
        }

        if (_mission.SoldierDeploymentPending)
            return;

        TickStationServer(Time.time);
    }

    private string LandingModeToken => IsHovering ? "hover" : "ground";

    /// <summary>
    /// Decides whether a hovering ship leaves its station. It times how long no member has been
    /// aboard and lets the sequence policy weigh that against the vetoes. On leaving, it closes the
    /// ramp, drops navigation, unhooks ground cargo and starts the 12 s departure.
    /// </summary>
    private void TickStationServer(float now)
    {
        int aboard = MembersAboard(out string aboardReason);
        // An unknown roster counts as -1 aboard, so it resets the timer just like a member aboard.
        if (aboard != 0)
        {
            _squadOffSince = -1f;
        }
        else if (_squadOffSince < 0f)
        {
            _squadOffSince = now;
        }

        float sinceOff = aboard == 0 ? now - _squadOffSince : -1f;
        var vetoes = StationVetoes(now);
        if (!BlacksiteExtractionSequence.StationLeave(sinceOff, vetoes))
        {
            NoteStationHold(now, aboard, sinceOff, vetoes);
            return;
        }

        _wentOffsite = true;
        _doorOpen.Value = false; // close the ramp for the return flight
        _duration = LockerAudioMaxDistance;
        _began = now;
        ReleaseNavigation();
        _phase.Value = (byte)BlacksiteShipPhase.LeavingRendezvous;
        UnhookGroundCargoServer();
        if (_cargoLayout.Value == 0)
        {
            // The vehicle was leaving before the cargo cable foot cleared;
            // close the contract on the proven ground fallback instead of
            // letting the two retrieval actors wait on each other forever.
            RetainCargoContainer("the ship left station before the rope foot cleared");
        }

        BlacksiteDiagnostics.Log("Rendezvous",
            $"ship leaving station; squad off the rope {sinceOff:0.0}s, grace=5s, mode={LandingModeToken}");
    }

    private float _stationHoldRepeatAt = 0f;

    private const float HoldingStationRepeatSeconds = 30f;

    /// <summary>
    /// Holds the station while a squad member holds the rope, a player climbs it, cargo or the hook
    /// uses the cable, or a player is aboard. The crate and hook ids at the head of the queue do
    /// not count as members.
    /// </summary>
    private BlacksiteStationVeto StationVetoes(float now)
    {
        var vetoes = BlacksiteStationVeto.None;
        if (Ladder.HasOccupant(now)
            && Ladder.TryGetAdmittedHead(out ulong head)
            && head != _cargoContainerId.Value
            && head != _hookObject.Value)
        {
            vetoes |= BlacksiteStationVeto.MemberOnRope;
        }

        if (RappelUsedByPlayer)
        {
            vetoes |= BlacksiteStationVeto.PlayerOnRope;
        }

        if (CargoUsesCable || HookBusy)
        {
            vetoes |= BlacksiteStationVeto.CargoOnCable;
        }

        if (PlayerAboardShip)
        {
            vetoes |= BlacksiteStationVeto.PlayerAboard;
        }

        return vetoes;
    }

    private int _stationHoldReported = int.MinValue;

    /// <summary>
    /// Logs a station hold at most every 5 s, and the same aboard and veto combination at most
    /// every 30 s. Example: 2 aboard with vetoes 0b0101 gives signature 69.
    /// </summary>
    private void NoteStationHold(float now, int aboard, float sinceOff, BlacksiteStationVeto vetoes)
    {
        int signature = aboard * 32 + (byte)vetoes;
        if (now < _nextStationHoldLog)
        {
            return;
        }

        if (signature == _stationHoldReported && now < _stationHoldRepeatAt)
        {
            return;
        }

        _stationHoldReported = signature;
        _nextStationHoldLog = now + 5f;
        _stationHoldRepeatAt = now + HoldingStationRepeatSeconds;
        BlacksiteDiagnostics.Log("Rendezvous",
            $"ship holding station; aboard={aboard}, sinceOff={(sinceOff < 0f ? "none" : sinceOff.ToString("0.0"))}, "
            + $"veto={BlacksiteExtractionSequence.Label(vetoes)}, mode={LandingModeToken}");
    }

    /// <summary>
    /// On leaving, a hover crate still on the cable is set down to stay on the moon, and its lane
    /// is released.
    /// </summary>
    private void UnhookGroundCargoServer()
    {
        if (!IsHovering || !HasCargoContainer)
        {
            return;
        }

        byte from = _cargoMotion.Value;
        byte unhooked = BlacksiteCablePhase.Unhook(from);
        if (unhooked == from)
        {
            return;
        }

        _cargoMotion.Value = unhooked;
        ReleaseCargoCableLane();
        BlacksiteDiagnostics.Log("Rendezvous",
            $"original cargo container unhooked and parked on the moon: id={_cargoContainerId.Value}, ground={_cargoGround.Value}, layout={_cargoLayout.Value}.");
    }

    private void RehookParkedCargoServer()
    {
        byte from = _cargoMotion.Value;
        byte rehooked = BlacksiteCablePhase.Rehook(from);
        if (rehooked == from)
        {
            return;
        }

        _cargoMotion.Value = rehooked;
        BlacksiteDiagnostics.Log("Rendezvous",
            $"parked cargo container re-hooked for the lift: id={_cargoContainerId.Value}, ground={_cargoGround.Value}, mode={LandingModeToken}.");
    }

    /// <summary>
    /// Builds the facts the extraction policy needs and applies its next step. Entering ShipReady
    /// without ready facts means the 90 s wait expired, so the wait is logged and a running bake
    /// may be forced to finish.
    /// </summary>
    private void TickExtractionSequenceServer()
    {
        var current = ExtractionStep;
        if (current == BlacksiteExtractionStep.Departed)
        {
            return;
        }

        float now = Time.time;
        var facts = new BlacksiteExtractionFacts(
            _mission.Objectives.Returning,
            IsHovering,
            IsGrounded,
            true,
            ExtractionCargoPending,
            Phase == BlacksiteShipPhase.Departed,
            _shipReadyWait.Expired(now));
        var next = BlacksiteExtractionSequence.Next(current, facts);
        if (next != current)
        {
            if (next == BlacksiteExtractionStep.ShipReady
                && !BlacksiteExtractionSequence.Ready(facts))
            {
                BlacksiteDiagnostics.Log(
                    "Wait",
                    _shipReadyWait.ExpiredLine(
                        now,
                        $"onStation={IsGrounded}, phase={Phase}"));
                ForceArrivalServer();
            }

            EnterExtractionStepServer(next);
        }
    }

    /// <summary>
    /// Records a step change on the server. Departed is terminal. Reaching ShipReady or later
    /// clears the pending wait. When boarding first opens, unboarded members re-decide and the
    /// planner is refreshed. Departed confirms the objectives.
    /// </summary>
    internal void EnterExtractionStepServer(BlacksiteExtractionStep next)
    {
        if (!IsServer || _mission == null)
        {
            return;
        }

        var previous = ExtractionStep;
        if (previous == next || previous == BlacksiteExtractionStep.Departed)
        {
            return;
        }

        float now = Time.time;
        float since = now - _extractionStepAt;
        _extractionStep.Value = (byte)next;
        _extractionStepAt = now;
        if (next >= BlacksiteExtractionStep.ShipReady)
        {
            _shipReadyWait = default;
        }

        BlacksiteDiagnostics.Log("Extraction",
            $"step={BlacksiteExtractionSequence.Token(next)} since={since:0.0} "
            + $"from={BlacksiteExtractionSequence.Token(previous)} mode={LandingModeToken} "
            + $"phase={Phase} "
            + $"crate={(HasCargoContainer ? _cargoMotion.Value.ToString() : "none")} "
            + $"hook={(HookBusy ? _hookObject.Value.ToString() : "none")} "
            + $"cargoPending={_mission.Objectives.AnyCargoOwed}");
        OpenStepWaitServer(next, now);

        if (!BlacksiteExtractionSequence.BoardingOpen(previous)
            && BlacksiteExtractionSequence.BoardingOpen(next)
            && _mission.SquadDirector != null)
        {
            _mission.SquadDirector.CollectLivingMembers(_rendezvousMembers);
            for (int index = 0; index < _rendezvousMembers.Count; index++)
            {
                if (!_rendezvousMembers[index].HasBoardedShip)
                {
                    _rendezvousMembers[index].RequestDecision(
                        BlacksiteDecisionCause.Outcome);
                }
            }

            _mission.Objectives.Planner.MarkAllDirty();
        }

        if (next == BlacksiteExtractionStep.Departed)
        {
            using var scope = new MoonContractTimingScope("Blacksite.Ship.Departure.ConfirmObjectives");
            _mission.Objectives.ConfirmDepartureServer();
        }
    }

    /// <summary>
    /// PickupRequested opens a 90 s wait for the ship to be ready.
    /// </summary>
    private void OpenStepWaitServer(BlacksiteExtractionStep step, float now)
    {
        if (step == BlacksiteExtractionStep.PickupRequested)
        {
            _shipReadyWait = BlacksiteWait.Open(
                BlacksiteWaitKind.ShipReady,
                now,
                90f);
            BlacksiteDiagnostics.Log(
                "Wait",
                _shipReadyWait.OpenLine("mode=" + LandingModeToken));
        }
    }

    private readonly List<BlacksiteSoldierAI> _rendezvousMembers = new();

    private float _squadOffSince = -1f;

    /// <summary>
    /// Outside PersonnelClimb, or while already departing, the verdict is Hold. Otherwise it
    /// gathers one boarding fact per living soldier for the departure policy.
    /// </summary>
    private void TickDepartureVerdictServer(float now)
    {
        var step = ExtractionStep;
        if (step != BlacksiteExtractionStep.PersonnelClimb
            || Phase == BlacksiteShipPhase.Departing)
        {
            DepartureVerdict = BlacksiteDepartureVerdict.Hold;
            return;
        }

        MoonEscalationState.CollectActiveBlacksiteSoldiers(_departureMembers);
        int living = _departureMembers.Count;
        if (_boardingFacts.Length < living)
        {
            _boardingFacts = new BlacksiteBoardingFact[living];
        }

        for (int index = 0; index < living; index++)
        {
            _boardingFacts[index] = BoardingFact(_departureMembers[index]);
        }

        var verdict = BlacksiteExtractionSequence.Departure(
            step, new System.ReadOnlySpan<BlacksiteBoardingFact>(_boardingFacts, 0, living));
        DepartureVerdict = verdict;
        if (verdict == BlacksiteDepartureVerdict.Hold)
        {
            NoteBoardingHold(now, now - _extractionStepAt, living);
        }
    }

    /// <summary>
    /// Classifies a member in priority order: boarded, crossing or holding the lane, queued, in an
    /// elevator, at an entrance, moved by something other than its agent, stranded, or else by
    /// whether a route to the boarding link exists.
    /// </summary>
    private BlacksiteBoardingFact BoardingFact(BlacksiteSoldierAI member)
    {
        if (member.HasBoardedShip)
        {
            return BlacksiteBoardingFact.Boarded;
        }

        ulong id = member.NetworkObjectId;
        var navigator = member.Navigator;
        if (navigator.IsCrossingShipLink
            || Ladder.Resource.Holds(id))
        {
            return BlacksiteBoardingFact.Crossing;
        }

        if (navigator.IsQueuedAtShipLink
            || Ladder.Resource.IsWaiting(id))
        {
            return BlacksiteBoardingFact.Queued;
        }

        var interactions = navigator.Interactions;
        if (interactions != null && interactions.HasActiveTask
            && interactions.ActiveKind is
                BlacksiteInteractionKind.Elevator)
        {
            return BlacksiteBoardingFact.Elevator;
        }

        if (interactions != null
            && interactions.IsEntranceTraversalActive)
        {
            return BlacksiteBoardingFact.Entrance;
        }

        if (navigator.BodyWriter != BlacksiteBodyWriter.Agent)
        {
            return BlacksiteBoardingFact.Crossing;
        }

        if (navigator.IsStranded)
        {
            return BlacksiteBoardingFact.Stranded;
        }

        var actor = BlacksiteTraveller.Soldier(member);
        var route = BlacksiteReachability.Route(
            actor,
            member.transform.position,
            BoardingLinkStart,
            null,
            true);
        return route.Reachable
            ? BlacksiteBoardingFact.Route
            : BlacksiteBoardingFact.Stranded;
    }

    private float _nextBoardingHoldLog;

    private float _boardingHoldRepeatAt = 0f;

    private int _boardingHoldSignature = int.MinValue;

    /// <summary>
    /// Logs which members hold up boarding. A changed fact set logs after 5 s and an unchanged one
    /// after 30 s. Example: 2 members with facts a and b give signature (2*31 + a)*31 + b.
    /// </summary>
    private void NoteBoardingHold(float now, float climb, int living)
    {
        if (!BlacksiteDiagnostics.Enabled)
        {
            return;
        }

        int signature = living;
        for (int index = 0; index < living; index++)
        {
            signature = signature * 31 + (byte)_boardingFacts[index];
        }

        if (signature == _boardingHoldSignature
                ? now < _boardingHoldRepeatAt
                : now < _nextBoardingHoldLog)
        {
            return;
        }

        _boardingHoldSignature = signature;
        _nextBoardingHoldLog = now + 5f;
        _boardingHoldRepeatAt = now + HoldingStationRepeatSeconds;
        string waiting = string.Empty;
        int count = 0;
        for (int index = 0; index < living; index++)
        {
            if (_boardingFacts[index] == BlacksiteBoardingFact.Boarded)
            {
                continue;
            }

            waiting += (count++ > 0 ? " " : string.Empty)
                + _departureMembers[index].MemberIndex
                + ":" + BlacksiteExtractionSequence.Token(_boardingFacts[index]);
        }

        BlacksiteDiagnostics.Log("Extraction",
            $"boarding hold; elapsed={climb:0.0}, unboarded={count}/{living}, "
            + $"waitingFor={waiting}");
    }

    /// <summary>
    /// Describes each unboarded living member by its first matching state: hauling, carrying,
    /// combat, inside, a refusal reason, or distance. Returns "none" when all are boarded.
    /// </summary>
    internal static string UnboardedMemberList(
        IReadOnlyList<BlacksiteSoldierAI> members)
    {
        string waiting = string.Empty;
        for (int index = 0; index < members.Count; index++)
        {
            var member = members[index];
            if (member == null || member.isEnemyDead || member.HasBoardedShip)
            {
                continue;
            }

            string refusal = member.BoardingRefusal;
            string state = member.IsPushingPayload
                ? "hauling"
                : member.IsObjectiveCarrier
                    ? "carrying"
                    : member.IsObjectiveCombatActive || member.IsCombatEngaged
                        ? "combat"
                        : !member.isOutside
                            ? "inside"
                            : refusal != null ? "refused:" + refusal : "distance";
            waiting += (waiting.Length > 0 ? " " : string.Empty)
                + member.MemberIndex + ":" + state;
        }

        return waiting.Length > 0 ? waiting : "none";
    }

    /// <summary>
    /// Moves or starts a hook lift. A running trip aborts off hover or ground, or when the lift
    /// becomes invalid, and otherwise holds the lane and poses a cart along the path. An idle hook
    /// starts the next lift only after ShipReady, while the crate is aboard, the cable is clear and
    /// the lane admits it.
    /// </summary>
    private void TickCableHookServer()
    {
        if (HookBusy)
        {
            ulong hooked = _hookObject.Value;
            if (!IsHovering || !IsGrounded || !_mission.Objectives.CableLiftValid(hooked))
            {
                EndCableHookTrip(hooked, false);
                return;
            }

            Ladder.Request(hooked, Time.time);
            var position = HookTripPosition(CargoNow, out bool arrived);
            var hookedObject = BlacksiteObjectiveManifestController
                .Resolve(hooked);
            var cart = hookedObject?.GetComponent<PayloadCartController>();
            if (cart != null)
            {
                float climb = Mathf.Abs(
                    transform.TransformPoint(BlacksiteRappelGeometry.CableTopLocal).y
                    - _hookFrom.Value.y);
                float raised = Mathf.Max(0f,
                    (float)(CargoNow - _hookMotionAt.Value) * ContainerTravelSpeed);
                // A cart turns toward the ship's rotation only after its travel passes the climb
                // height, finishing one climb later (at least 1 m). Example: a 6 m climb gives t 0
                // at 6 m, 0.5 at 9 m and 1 at 12 m.
                var pose = Quaternion.Slerp(
                    _hookRotation, transform.rotation,
                    Mathf.Clamp01((raised - climb) / Mathf.Max(1f, climb)));
                cart.SetBlacksiteCablePoseServer(position, pose);
            }

            if (arrived)
            {
                EndCableHookTrip(hooked, true);
            }

            return;
        }

        var extraction = ExtractionStep;
        if (!IsHovering || !IsGrounded || extraction <= BlacksiteExtractionStep.ShipReady
            || extraction == BlacksiteExtractionStep.Departed)
        {
            return;
        }

        // The crate owns the shared cable while it is down.
        if (HasCargoContainer && _cargoMotion.Value != 3)
        {
            return;
        }

        if (!_mission.Objectives.TryNextCableLift(DropLandingPosition, out ulong next))
        {
            return;
        }

        if (!CableClearFor(false, out var why))
        {
            NoteCableWait("cable hook", why);
            return;
        }

        BindAccessQueues();
        var rope = Ladder.RequestVerdict(next, Time.time);
        if (!rope.Admitted)
        {
            NoteCableWait("cable hook", $"the cable lane refused the hook ({rope.Reason}); waited {rope.WaitedFor:0.0}s, place {rope.Place}");
            return;
        }

        var networkObject = BlacksiteObjectiveManifestController
            .Resolve(next);
        if (networkObject == null ||
            !_mission.Objectives.BeginCableLiftServer(next, out int slot, out var kind))
        {
            // If the lift cannot begin, the lane request just made is released.
            Ladder.Release(next);
            return;
        }

        var deck = CargoAnchor(slot, kind);
        var restingPoint = deck != null ? deck.position : CargoDeckAnchor.position;

        _hookRotation = networkObject.transform.rotation;
        _hookFrom.Value = networkObject.transform.position;
        _hookTargetLocal.Value = transform.InverseTransformPoint(restingPoint);
        _hookSlot.Value = slot;
        _hookKind.Value = (byte)kind;
        _hookMotionAt.Value = CargoNow;
        // HookBusy turns true only with this last write, after every trip input has been set.
        _hookObject.Value = next;
        BlacksiteDiagnostics.Log("Rendezvous",
            $"cable hook lifting {kind} object={next} from {_hookFrom.Value} to the deck at {restingPoint}; mode={LandingModeToken}.");
    }

    /// <summary>
    /// Ends a hook trip. Completion hands the item to the objectives; an abort cancels a cart still
    /// on the cable. Both free the lane and clear the hook.
    /// </summary>
    private void EndCableHookTrip(ulong hooked, bool completed)
    {
        if (completed)
        {
            _mission.Objectives.CompleteCableLiftServer(hooked);
        }
        else
        {
            var cart = BlacksiteObjectiveManifestController
                .Resolve(hooked)
                ?.GetComponent<PayloadCartController>();
            if (cart != null && cart.IsOnBlacksiteCable)
            {
                cart.CancelBlacksiteMagnetServer();
            }
        }

        Ladder.Release(hooked);
        _hookObject.Value = ulong.MaxValue;
        _hookSlot.Value = -1;
        BlacksiteDiagnostics.Log("Rendezvous",
            $"cable hook {(completed ? "set down" : "released")} object={hooked}; mode={LandingModeToken}.");
    }

    /// <summary>
    /// Resolves the ship-local target each call, so the set-down point follows the ship during the
    /// trip.
    /// </summary>
    private Vector3 HookTripPosition(double now, out bool complete)
    {
        return CableTrip(
            _hookFrom.Value,
            transform.TransformPoint(_hookTargetLocal.Value),
            _hookMotionAt.Value,
            now,
            out complete);
    }

    /// <summary>
    /// Every peer moves the hook anchor along the same server-timed path, so items parented to it
    /// stay in step.
    /// </summary>
    private void ApplyCableHook()
    {
        if (!HookBusy)
        {
            return;
        }

        CableHookAnchor.SetPositionAndRotation(
            HookTripPosition(CargoNow, out _),
            transform.rotation);
    }

    public bool LeverOn =>
        IsGrounded && !IsHovering && _magnetLever.Value;

    public Transform MagnetPoint => _magnetPoint;

    public Vector3 OutwardSide => MagnetRule.Outward(_magnetPoint);

    public float Reach => 10f;

    public Pose DockPose => MagnetRule.Dock(_magnetPoint);

    /// <summary>
    /// Toggles the magnet only on a grounded, non-hover landing.
    /// </summary>
    internal void PullMagnetLeverServer()
    {
        if (!IsServer || !IsGrounded || IsHovering)
        {
            return;
        }

        _magnetLever.Value = !_magnetLever.Value;
        BlacksiteDiagnostics.Log("ShipAccess",
            "magnet lever " + (_magnetLever.Value ? "on" : "off") + ".");
    }

    private void ApplyMagnetLever()
    {
        if (_magnetLeverTrigger == null)
        {
            return;
        }

        InteractPrompt.Set(
            _magnetLeverTrigger,
            _magnetLever.Value ? "Magnet lever (on)" : "Magnet lever (off)");
    }

    /// <summary>
    /// Rejects unknown or dead senders, airborne ships, and players more than 4 m from the lever.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    private void UseMagnetLeverServerRpc(ServerRpcParams rpc = default)
    {
        if (NetworkManager is not { IsListening: true })
        {
            return;
        }

        var player = StartOfRound.Instance?.allPlayerScripts.FirstOrDefault(
            p => p != null && p.actualClientId == rpc.Receive.SenderClientId);
        if (player == null || player.isPlayerDead || !IsGrounded ||
            _magnetLeverTransform == null ||
            Vector3.Distance(player.transform.position,
                             _magnetLeverTransform.position) > 4f)
        {
            return;
        }

        PullMagnetLeverServer();
    }

    /// <summary>
    /// A standing pose at the lever: the nav-mesh point within 2 m, or else a point below the lever
    /// 0.12 m above ship height, facing the lever horizontally. If the lever is straight overhead,
    /// it faces along the lever's offset from the ship with the forward part removed.
    /// </summary>
    internal Pose MagnetLeverPose
    {
        get
        {
            if (_magnetLeverTransform == null)
            {
                return new Pose(BoardingPosition, transform.rotation);
            }

            var lever = _magnetLeverTransform.position;
            var foot = NavMesh.SamplePosition(lever, out var hit, 2f, 8)
                ? hit.position
                : new Vector3(lever.x, transform.position.y + 0.12f, lever.z);
            var facing = Vector3.ProjectOnPlane(lever - foot, Vector3.up);
            if (facing.sqrMagnitude < 0.0001f)
            {
                facing = Vector3.ProjectOnPlane(
                    Vector3.ProjectOnPlane(
                        lever - transform.position, transform.forward),
                    Vector3.up);
            }

            return new Pose(foot, Quaternion.LookRotation(facing, Vector3.up));
        }
    }

    /// <summary>
    /// Maps the magnet's ship-local pose onto the landing pose, so the station field is known even
    /// while the ship is away.
    /// </summary>
    private void StationMagnet(out Vector3 position, out Vector3 outward)
    {
        position = Matrix4x4
            .TRS(_landingPosition, _landingRotation, transform.lossyScale)
            .MultiplyPoint3x4(transform.InverseTransformPoint(
                _magnetPoint.position));
        outward = MagnetRule.Outward(
            _landingRotation
            * (Quaternion.Inverse(transform.rotation) * _magnetPoint.rotation));
    }

    /// <summary>
    /// A floor point 2.5 m outward from the station magnet, at landing height minus FootToDeck,
    /// snapped within 1 m. It is cached for the current landing pose; a failed snap is returned but
    /// not cached.
    /// </summary>
    internal Vector3 MagnetDockApproach
    {
        get
        {
            if (_magnetPoint == null)
            {
                return CargoLoadingPosition;
            }

            if (_dockApproach.HasValue
                && _dockApproachStation.position.Equals(_landingPosition)
                && _dockApproachStation.rotation.Equals(_landingRotation))
            {
                return _dockApproach.Value;
            }

            StationMagnet(out var position, out var outward);
            var target = position + outward * 2.5f;
            target.y = _landingPosition.y - FootToDeck;
            int mask = StartOfRound.Instance != null
                ? StartOfRound.Instance.collidersAndRoomMaskAndDefault
                : -1;
            if (!BlacksiteLandingGeometry.TryFloorNav(
                    target, mask, out var floor, 1f))
            {
                return target;
            }

            _dockApproachStation = new Pose(_landingPosition, _landingRotation);
            _dockApproach = floor;
            return floor;
        }
    }

    private Pose _dockApproachStation;

    private Vector3? _dockApproach;

    internal bool WithinCableHookReach(Vector3 position) =>
        Vector3.Distance(position, CargoLoadingPosition) <= CableHookReachMetres;

    internal const float CableHookReachMetres = 8f;

    /// <summary>
    /// Hover landings use the hook's 8 m reach from the loading point; ground landings use the
    /// station magnet's 10 m field.
    /// </summary>
    internal bool WithinPayloadLiftReach(Vector3 position)
    {
        if (IsHovering)
        {
            return WithinCableHookReach(position);
        }

        if (_magnetPoint == null)
        {
            return false;
        }

        StationMagnet(out var magnetPosition, out var outward);
        return MagnetRule.InField(
            magnetPosition, outward, 10f,
            position);
    }

    /// <summary>
    /// Measures the crate footprint and puts the hook point at the top centre of it.
    /// </summary>
    private bool MeasureCargo(GameObject source)
    {
        if (!BlacksiteCargoLayout.TryFootprint(
                source, out _cargoFootCenter, out _cargoFootHalf))
        {
            return false;
        }

        _cargoHookLocal = new Vector3(
            _cargoFootCenter.x,
            _cargoFootCenter.y + _cargoFootHalf.y,
            _cargoFootCenter.z);
        return true;
    }

    /// <summary>
    /// Spawns the crate on the deck once, with motion 3 (aboard). A missing prefab, footprint or
    /// component keeps the crate aboard rather than spawning a broken one.
    /// </summary>
    private void PrepareCargoContainer()
    {
        if (_cargoContainerId.Value != ulong.MaxValue || CargoRetained)
        {
            return;
        }

        var prefab = ContractAssetLoader.BlacksiteCratePrefab;
        if (prefab == null)
        {
            RetainCargoContainer("no cargo container prefab is loaded");
            return;
        }

        if (!MeasureCargo(prefab))
        {
            RetainCargoContainer("the cargo container prefab carries no measurable footprint");
            return;
        }

        var instance = Instantiate(
            prefab,
            CargoDeckAnchor.position,
            transform.rotation);
        var networkObject = instance.GetComponent<NetworkObject>();
        var container = instance.GetComponent<ShadowRaidCargoCrate>();
        if (networkObject == null || container == null)
        {
            Destroy(instance);
            RetainCargoContainer("the cargo prefab has no networked cache component");
            return;
        }

        _cargoMotion.Value = 3;
        _cargoFrom.Value = CargoDeckAnchor.position;
        networkObject.Spawn(false);
        container.ConfigureRetrievalCargoServer();
        MoonEscalationState.RegisterSpawnedObject(instance);
        _cargoContainer = container;
        _cargoContainerId.Value = networkObject.NetworkObjectId;
        BlacksiteDiagnostics.Log(
            "Rendezvous",
            $"original cargo container aboard: id={networkObject.NetworkObjectId}.");
    }

    /// <summary>
    /// Lowering is owed while the spawned crate is aboard, its layout is undecided, and the mission
    /// is not returning.
    /// </summary>
    private bool OwesLowering =>
        HasCargoContainer
        && _cargoLayout.Value == 0
        && _cargoMotion.Value == 3
        && !_mission.Objectives.Returning;

    /// <summary>
    /// Tries to lower the crate. On hover the lane is claimed only when the squad is off, the rope
    /// foot is clear and access is proven; on ground, whenever grounded. Attempts run every 0.5 s
    /// and log the first blocking reason.
    /// </summary>
    private void TickCargoLoweringServer()
    {
        if (!OwesLowering)
        {
            return;
        }

        bool deploymentSafe =
            PassageProven
            && IsGrounded;
        string aboard = null;
        string rope = null;
        // Short-circuiting leaves later reasons null. Example: with a member aboard, the rope
        // check never runs and only the aboard reason is reported.
        bool shared = IsHovering
            ? deploymentSafe
              && SquadOffShip(out aboard)
              && RopeFootClear(true, out rope)
            : IsGrounded;
        bool claimed = false;
        var cableVerdict = default(BlacksiteBrokerVerdict);
        if (shared)
        {
            claimed = TryHoldCargoCableLane(Time.time, out cableVerdict);
        }
        else
        {
            ReleaseCargoCableLane();
        }

        if (!deploymentSafe || Time.time < _nextCargoDeploy)
        {
            return;
        }

        _nextCargoDeploy = Time.time + 0.5f;
        if (aboard != null)
        {
            NoteCableWait("cargo lowering", aboard);
            return;
        }

        if (rope != null)
        {
            NoteCableWait("cargo lowering", rope);
            return;
        }

        if (!claimed)
        {
            NoteCableWait("cargo lowering", CableLaneRefusal(cableVerdict));
            return;
        }

        DeployCargoContainer();
    }

    private bool SquadOffShip(out string aboard) =>
        MembersAboard(out aboard) == 0;

    /// <summary>
    /// Counts living members aboard, skipping captured ones, and names the first. It returns -1
    /// with a reason when there is no squad director.
    /// </summary>
    private int MembersAboard(out string first)
    {
        first = "the squad roster is not available";
        var director = _mission.SquadDirector;
        if (director == null)
        {
            return -1;
        }

        first = null;
        int count = 0;
        director.CollectLivingMembers(_rendezvousMembers);
        for (int index = 0; index < _rendezvousMembers.Count; index++)
        {
            var member = _rendezvousMembers[index];
            if (member == null ||
                !Aboard(member.transform.position) ||
                BlacksiteVanillaMonsters.VictimCaptured(member))
            {
                continue;
            }

            first ??= $"member {member.MemberIndex} is still aboard";
            count++;
        }

        return count;
    }

    /// <summary>
    /// The rope foot must be clear and no other id may head the lane.
    /// </summary>
    private bool CableClearFor(bool lowering, out string why)
    {
        if (!RopeFootClear(lowering, out why))
        {
            return false;
        }

        if (Ladder.HasOccupant(Time.time)
            && Ladder.TryGetAdmittedHead(out ulong head)
            && head != _cargoContainerId.Value)
        {
            why = $"the cable lane is held by {head}";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Blocks while a player climbs. When footprint clearance is owed, it also waits for the
    /// announcement and keeps outside members beyond the footprint's half-diagonal plus 0.6 m from
    /// the drop point.
    /// </summary>
    private bool RopeFootClear(bool lowering, out string why)
    {
        why = null;
        if (RappelUsedByPlayer)
        {
            why = "a player is on the rope";
            return false;
        }

        if (!BlacksiteCablePhase.OwesFootprintClearance(lowering))
        {
            return true;
        }

        if (!_deploymentNotified)
        {
            why = "the deployment has not been announced";
            return false;
        }

        if (_mission == null)
        {
            return true;
        }

        var director = _mission.SquadDirector;
        if (director == null)
        {
            return true;
        }

        director.CollectLivingMembers(_rendezvousMembers);
        float footprint = BlacksiteCargoLayout.Diagonal(_cargoFootHalf) + 0.6f;
        for (int index = 0; index < _rendezvousMembers.Count; index++)
        {
            var member = _rendezvousMembers[index];
            if (member != null && member.isOutside &&
                (member.transform.position - DropLandingPosition)
                    .sqrMagnitude < footprint * footprint)
            {
                why = $"member {member.MemberIndex} stands inside the cargo footprint at the touchdown";
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Finds a ground site. On hover the crate starts a lowering trip (motion 1); on ground it
    /// appears at the site at once (motion 0), the layout is fixed and the lane is freed. After ten
    /// failed searches the crate stays aboard.
    /// </summary>
    private void DeployCargoContainer()
    {
        if (CargoContainer == null)
        {
            return;
        }

        int mask = StartOfRound.Instance != null
            ? StartOfRound.Instance.collidersAndRoomMaskAndDefault
            : -1;
        if (!TryCargoGround(
                mask, _cargoFootCenter, _cargoFootHalf,
                out var landing, out string reason))
        {
            // The count is never reset: attempts 1 to 9 log, and the tenth failure retains the
            // crate.
            if (++_cargoAttempt < 10)
            {
                BlacksiteDiagnostics.Log("Rendezvous",
                    $"no clear cargo site (attempt {_cargoAttempt}/10): {reason}.");
            }
            else
            {
                RetainCargoContainer(reason);
            }

            return;
        }

        _cargoGround.Value = landing;
        _cargoFrom.Value = CargoContainer.transform.position;
        _cargoMotionAt.Value = CargoNow;
        _cargoMotion.Value = (byte)(IsHovering ? 1 : 0);
        if (!IsHovering)
        {
            CargoContainer.transform.position = landing;
            DecideCargoLayout();
            ReleaseCargoCableLane();
        }

        BlacksiteDiagnostics.Log("Rendezvous",
            $"original cargo container deploying: id={_cargoContainerId.Value}, touchdown={DropLandingPosition}, ground={landing}, sharedCable={IsHovering}{(reason == null ? "" : ", " + reason)}.");
    }

    /// <summary>
    /// Brings the crate back aboard. On hover it needs a clear rope foot and the lane, then rides
    /// up (motion 2); on ground it returns at once (motion 3). Layout 2 marks it as kept aboard.
    /// </summary>
    private void RecoverCargoContainer()
    {
        if (CargoContainer == null ||
            !BlacksiteCablePhase.AtCableFoot(_cargoMotion.Value))
        {
            return;
        }

        if (IsHovering && !RopeFootClear(false, out var nearField))
        {
            ReleaseCargoCableLane();
            NoteCableWait("cargo recovery", nearField);
            return;
        }

        if (!TryHoldCargoCableLane(Time.time, out var recoveryVerdict))
        {
            NoteCableWait("cargo recovery", CableLaneRefusal(recoveryVerdict));
            return;
        }

        _cargoLayout.Value = 2;
        _cargoFrom.Value = CargoContainer.transform.position;
        _cargoMotionAt.Value = CargoNow;
        _cargoMotion.Value = IsHovering
            ? (byte)2
            : (byte)3;
        if (!IsHovering)
        {
            ReleaseCargoCableLane();
        }

        BlacksiteDiagnostics.Log("Rendezvous",
            $"original cargo container returning aboard: id={_cargoContainerId.Value}, sharedCable={IsHovering}.");
    }

    /// <summary>
    /// Keeps the crate aboard for good; repeated calls after the first do nothing.
    /// </summary>
    private void RetainCargoContainer(string why)
    {
        if (_cargoLayout.Value == 2)
        {
            return;
        }

        _cargoLayout.Value = 2;
        BlacksiteDiagnostics.Log("Rendezvous",
            $"cargo container retained aboard after {_cargoAttempt} attempts ({why}); sacrificed={_cargoSacrificed}. Squad released; staging falls back to the rendezvous point.");
    }

    private string _cargoSacrificed = "none";

    internal string DockApproachRefusal { get; private set; }

    /// <summary>
    /// Chooses the crate's ground site. On hover it searches cable lanes from the drop point. On
    /// ground it reserves lanes around the access, and with a payload cart active it proves a cart
    /// route from the first usable main-entrance exit to the dock approach, noting the result.
    /// </summary>
    private bool TryCargoGround(
        int mask,
        Vector3 footCenter,
        Vector3 footHalf,
        out Vector3 floor,
        out string reason)
    {
        DockApproachRefusal = null;
        List<BlacksiteCargoLane> lanes;
        string route;
        if (IsHovering)
        {
            _cargoSacrificed = "shared touchdown sequenced with personnel";
            var outward = Vector3.ProjectOnPlane(
                _landingRotation * Vector3.forward, Vector3.up);
            var cableLanes = BlacksiteCargoLayout.CableLanes(
                outward.normalized,
                RendezvousPosition,
                ExitPosition,
                _groundRoute,
                CartStagingPosition,
                _accessEntrance);
            return BlacksiteCargoLayout.TryCableSite(
                DropLandingPosition, _landingRotation, RendezvousPosition,
                cableLanes, footCenter, footHalf, mask, out floor, out reason);
        }

        lanes = BlacksiteCargoLayout.Reserve(
            transform,
            Access,
            RendezvousPosition,
            ExitPosition,
            _groundRoute,
            CartStagingPosition,
            _accessEntrance);
        // Without a proven exit the route stays "skipped"; with no active cart it reads "none".
        route = PayloadContract.ActiveCart == null ? "none" : "skipped (no main entrance exit)";
        for (int index = 0; PayloadContract.ActiveCart != null
            && index < BlacksiteEntranceInteraction.RouteEntranceCount; index++)
        {
            if (BlacksiteEntranceInteraction.TryGetRoutePair(
                    index,
                    false,
                    true,
                    RendezvousPosition,
                    out var entrance,
                    out _,
                    out _)
                && BlacksiteEntranceInteraction.TryResolveExitEndpoint(
                    entrance,
                    out var exitSource,
                    out var teleportExit,
                    out _))
            {
                var forward = Vector3.ProjectOnPlane(
                    BlacksiteEntranceInteraction.ExitForward(exitSource),
                    Vector3.up);
                var cartFacing = Quaternion.LookRotation(forward.normalized);
                DockApproachRefusal = PayloadCartRoute.Prove(
                    teleportExit,
                    cartFacing,
                    MagnetDockApproach,
                    ~(1 << 25),
                    CargoCartScratch,
                    null,
                    out string cartRefusal) ? null
                    : PayloadCartRoute.Describe(cartRefusal, CargoCartScratch);
                route = DockApproachRefusal ?? "proven";
                break;
            }
        }

        bool placed = BlacksiteCargoLayout.TrySite(
            transform, _landingRotation, RendezvousPosition, lanes, footCenter, footHalf,
            mask, _cargoAttempt, out floor, out _cargoSacrificed, out reason);
        if (placed)
        {
            reason += " cartRoute=" + route;
        }

        return placed;
    }

    private static readonly PayloadCartRouteScratch CargoCartScratch =
        new();

    private void DecideCargoLayout()
    {
        _cargoLayout.Value = 1;
        BlacksiteDiagnostics.Log("Rendezvous",
            $"cargo layout proven at site choice: ground={_cargoGround.Value}, sacrificed={_cargoSacrificed}, mode={LandingModeToken}.");
    }

    /// <summary>
    /// The crate rises to the cable top, crosses nothing, then descends to the ground site when
    /// lowering, or to the deck when raising.
    /// </summary>
    private Vector3 CargoTripPosition(double now, out bool complete)
    {
        var aboveSite = transform.TransformPoint(
            BlacksiteRappelGeometry.CableTopLocal);
        var target = _cargoMotion.Value == 1
            ? _cargoGround.Value
            : CargoDeckAnchor.position;
        return CablePath(
            _cargoFrom.Value, aboveSite, aboveSite, target,
            _cargoMotionAt.Value, now, out complete);
    }

    /// <summary>
    /// Path for hooked items: straight up to cable-top height, across to the cable top, then down
    /// to the target.
    /// </summary>
    private Vector3 CableTrip(
        Vector3 from,
        Vector3 target,
        double startedAt,
        double now,
        out bool complete)
    {
        var aboveSite = transform.TransformPoint(
            BlacksiteRappelGeometry.CableTopLocal);
        return CablePath(
            from,
            new Vector3(from.x, aboveSite.y, from.z),
            aboveSite,
            target,
            startedAt,
            now,
            out complete);
    }

    /// <summary>
    /// Distance-timed path over three segments at 9 m/s. Example: segments of 4.5, 9 and 3 m finish
    /// after about 1.83 s; at 1 s, 9 m along, the point is halfway along the second segment.
    /// </summary>
    private static Vector3 CablePath(
        Vector3 a, Vector3 b, Vector3 c, Vector3 d,
        double startedAt, double now, out bool complete)
    {
        float vertical = Vector3.Distance(a, b);
        float traverse = Vector3.Distance(b, c);
        float descent = Vector3.Distance(c, d);
        float travelled = Mathf.Max(
            0f, (float)(now - startedAt) * ContainerTravelSpeed);
        complete = travelled >= vertical + traverse + descent;
        if (travelled < vertical)
        {
            return Vector3.Lerp(
                a, b, travelled / Mathf.Max(0.001f, vertical));
        }

        travelled -= vertical;
        if (travelled < traverse)
        {
            return Vector3.Lerp(
                b, c, travelled / Mathf.Max(0.001f, traverse));
        }

        return Vector3.Lerp(
            c, d, Mathf.Clamp01(
                (travelled - traverse) /
                Mathf.Max(0.001f, descent)));
    }

    /// <summary>
    /// Every peer poses the crate from replicated state: on the cable by the timed trip, aboard at
    /// the deck anchor, otherwise at its ground site, always with the ship's rotation.
    /// </summary>
    private void ApplyRendezvousReplica()
    {
        if (CargoContainer == null)
        {
            return;
        }

        if (BlacksiteCablePhase.OnCable(_cargoMotion.Value))
        {
            var position = CargoTripPosition(
                CargoNow, out _);
            CargoContainer.transform.SetPositionAndRotation(
                position, transform.rotation);
        }
        else
        {
            var position = _cargoMotion.Value == 3
                ? CargoDeckAnchor.position
                : _cargoGround.Value;
            CargoContainer.transform.SetPositionAndRotation(
                position, transform.rotation);
        }
    }
}
