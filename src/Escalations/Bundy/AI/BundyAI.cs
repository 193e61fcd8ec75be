/*
 * Declares only data with no behaviour: value-type structs that hold door and saw measurements,
 * plans, choices and network message fields, plus enums that label steps, phases, stages, noises
 * and verdicts. No code here fills or reads these types. Because the structs are value types,
 * assigning one copies every field. A default instance has every bool false, every number zero and
 * every enum field set to its first member.
 */
using Unity.Netcode;
using UnityEngine;
namespace TelviVia.Escalations.Bundy.AI;
internal struct BundyDoorHingePlan
{
    internal Vector3 Normal;

    internal Vector3 Stand;

    internal Vector3 Contact;

    internal bool HingesOnLeft;

    internal bool PushFace;
}
/// <summary>
/// A default instance reads Kind Swing, Reason Hinged and Leaf Hinged, because each of those enums
/// has that member first, with value zero.
/// </summary>
internal struct BundyDoorSawChoice
{
    internal BundyDoorSawKind Kind;

    internal BundyDoorSawReason Reason;

    internal BundyDoorLeafVerdict Leaf;
}
internal enum BundyDoorSawKind
{
    Swing,
    Hinge
}
internal struct BundyDoorSawSurvey
{
    internal BundyDoorLeafVerdict Leaf;

    internal BundyDoorLeafShape Shape;

    internal bool PartsFound;

    internal bool StandOnNavMesh;

    internal bool BodyRoom;

    internal bool FlightRoom;
}
/// <summary>
/// Counts are ints and angles, widths and distances are floats. A default shape has every count and
/// measure at zero and every flag false.
/// </summary>
internal struct BundyDoorLeafShape
{
    internal bool HasTwinDoor;

    internal bool HasDoorTrigger;

    internal bool HasDoorTriggerB;

    internal int LeafClipCount;

    internal bool HasSecondAnimator;

    internal bool LockHasSolid;

    internal bool LockHasInteractTrigger;

    internal bool LockHasObstacle;

    internal int OpenPoseCount;

    internal int MoverCount;

    internal bool LockOnLeaf;

    internal float RotationDegrees;

    internal float AxisTiltDegrees;

    internal float TranslationMetres;

    internal float LeafWidth;

    internal float PivotToWidthFace;

    internal bool HingeThroughThickness;
}
internal struct BundyDoorLeafParts
{
    internal Transform Leaf;

    internal Animator Animator;

    internal Vector3 BoxCentre;

    internal Vector3 BoxSize;

    internal int HingeAxis;

    internal int WidthAxis;

    internal Vector3 OpenSwing;
}
/// <summary>
/// A default instance has UnlockFailed false and RetryAt zero.
/// </summary>
internal struct BundyDoorSawMemory
{
    internal bool UnlockFailed;

    internal float RetryAt;
}
internal enum BundyDoorSawStep
{
    KeepApproaching,
    StartSaw,
    ApproachTimedOut,
    Sawing,
    Release,
    Complete,
    Interrupted
}
internal enum BundyDoorSawPhase
{
    Idle,
    Approach,
    Sawing
}
/// <summary>
/// The ulong and ushort fields have the same widths as the types Netcode uses for network object
/// ids and network behaviour ids.
/// </summary>
internal struct BundyDoorBreakawayMessage
{
    internal BundyDoorBreakawayStage Stage;

    internal ulong DoorObjectId;

    internal ushort DoorBehaviourId;

    internal Vector3 Contact;

    internal Vector3 Velocity;

    internal Vector3 AngularVelocity;

    internal Vector3 RestPosition;

    internal Quaternion RestRotation;
}
/// <summary>
/// Backing the enum with byte keeps each value to one byte: Released is 0 and Rested is 1.
/// </summary>
internal enum BundyDoorBreakawayStage : byte
{
    Released,
    Rested
}
internal enum BundyWorldNoise
{
    ShipTeleporter,
    BreakerFlip,
    BigDoorOpen,
    ShipHorn,
    TurretFire,
    TerminalUse,
    ScanPing,
    WalkieTransmit,
    CctvStationUse,
    ShipTurretFire,
    BatteryRestore,
    BatteryRepair
}
internal enum BundyLockedDoorVerdict
{
    Unlock,
    NotHost,
    NoTrigger,
    NoGoal,
    GoalReachable,
    NotTheGate,
    NotNearestDoor,
    FarSideNoRoute
}
internal enum BundyDoorLeafVerdict
{
    Hinged,
    SecondLeaf,
    NoAnimatedLeaf,
    LockObjectIncomplete,
    NoOpenPose,
    SeveralOpenPoses,
    SeveralMovers,
    LockNotOnLeaf,
    NotRotating,
    AxisNotVertical,
    Slides,
    PivotNotOnEdge
}
internal enum BundyDoorSawReason
{
    Hinged,
    LeafNotHinged,
    PartsMissing,
    StandOffNavMesh,
    NoBodyRoom,
    NoFlightRoom
}
