using UnityEngine;

namespace TelviVia.Contracts.Payload;

/// <summary>
/// One leg of the cart's route: its goal and, when the leg crosses between
/// inside and outside, the entrance it goes through.
/// </summary>
internal readonly struct PayloadCartLeg
{
    internal readonly bool Exists;
    internal readonly bool Outside;
    internal readonly EntranceTeleport Entrance;
    internal readonly int EntranceId;
    internal readonly Vector3 Goal;
    /// <summary>
    /// No entrance sets EntranceId to -1, so the leg crosses only when it exists and has an
    /// entrance. A default leg has Exists false.
    /// </summary>
    internal bool Crosses => Exists && EntranceId >= 0;

    /// <summary>
    /// Goal used for ordering, not necessarily physical motion. Without an
    /// entrance it is the same as the goal.
    /// </summary>
    internal Vector3 OrderGoal { get; }

    internal PayloadCartLeg(
        bool outside,
        EntranceTeleport entrance,
        Vector3 goal,
        Vector3 orderGoal)
    {
        Exists = true;
        Outside = outside;
        Entrance = entrance;
        EntranceId = entrance != null ? entrance.entranceId : -1;
        Goal = goal;
        // The order goal passed in is kept only when there is an entrance, so an entrance-free leg
        // always orders by its own goal.
        OrderGoal = entrance != null ? orderGoal : goal;
    }
}
