/*
 * Shapes shared across the retrieval code: a query delegate for the courier drone, a blend
 * sampler, a unit-by-unit preparation work source, and a plain struct that gathers a mover's
 * motion values in one sample.
 */
using UnityEngine;

namespace TelviVia.Escalations.BlacksiteRetrieval;

/// <summary>
/// Reports success as its return value; because these are out parameters, any implementation must
/// assign all four even when it returns false.
/// </summary>
internal delegate bool BlacksiteCourierDroneQuery(out Vector3 position, out bool inside, out int health, out int maxHealth);

internal interface IBlacksiteBlendSampler
{
    void Sample(float moveX, float moveZ);
    float Weight(string clip);
}

internal interface IBlacksitePreparationWork
{
    /// <summary>
    /// BlacksitePreparationUnit.None is -1, so a result of zero means AudioProbe, not the absence
    /// of a unit.
    /// </summary>
    BlacksitePreparationUnit NextUnit();
    double RunNextUnit();
}

internal struct BlacksiteMotionSample
{
    internal float Now;
    internal float Speed;
    internal BlacksiteBodyWriter BodyWriter;
    internal float DwellUntil;
    internal bool InCombat;
    internal bool HasGoal;
    internal BlacksitePathState Path;
    internal float Remaining;
    internal string Leg;
    internal float GoalRemaining;
    internal float PathEndGap;
    internal float StoppingDistance;
    internal string StoppingDistanceOwner;
    internal float ArrivalFloor;
    internal float ArrivalTolerance;
    internal float CommandedSpeed;
    internal BlacksiteSpeedOwner SpeedOwner;
    internal float AgentVelocity;
    internal float Acceleration;
    internal bool AutoBraking;
    internal bool AgentStopped;
    internal bool AgentBound;
    internal bool PathPending;
    internal bool OffMeshLink;
    internal bool Follow;
    internal string FollowSource;
    internal bool AnchorMoving;
    internal float FollowGap;
    internal float FollowBand;
    internal bool FollowOffPath;
}
