/*
 * Moves an actor along a timed chain of points, one segment at a time, for either a
 * navigation-link hop or a boarding route on a ship. The primary constructor builds a three-point
 * hop: a short walk onto the link start, then a move to the link end lifted by a parabolic arc,
 * with Kind left null. The ship constructor replaces points and times with a rope, lip or ladder
 * route, sets Kind and leaves Apex at zero. Callers Tick each frame until it returns true, and the
 * other members describe the segment that the last Tick reached.
 */
using UnityEngine;

namespace TelviVia.Escalations.BlacksiteRetrieval;

internal sealed class BlacksiteLinkCrossing(
    Vector3 initPos,
    Vector3 linkStart,
    Vector3 linkEnd,
    float speed,
    float flightSpeed)
{
    private readonly Vector3[] _points = [initPos, linkStart, linkEnd];
    /// <summary>
    /// The link move takes half the planar link length over speed, and the walk-on ends at 15% of
    /// that; for example, length 6 and speed 3 give times 0, 0.15 and 1, while a non-positive speed
    /// makes every time zero.
    /// </summary>
    private readonly float[] _times = new float[]
    {
        0f,
        (speed > 0f ? Vector3.ProjectOnPlane(linkEnd - linkStart, Vector3.up).magnitude / speed * 0.5f : 0f)
            * WalkOnFraction,
        speed > 0f ? Vector3.ProjectOnPlane(linkEnd - linkStart, Vector3.up).magnitude / speed * 0.5f : 0f,
    };
    private readonly int _ladderTop = 2;
    /// <summary>
    /// Null when the link is near vertical, so the hop then has no facing.
    /// </summary>
    private readonly Vector3? _fixedFacing = Vector3.ProjectOnPlane(linkEnd - linkStart, Vector3.up).sqrMagnitude >
        1e-6f ? Vector3.ProjectOnPlane(linkEnd - linkStart, Vector3.up).normalized : null;
    private int _segment;
    private const float WalkOnFraction = 0.15f;
    private const float StartSlack = 0.05f;

    internal Vector3 End => _points[^1];
    internal float Elapsed { get; private set; }

    internal float PlannedAirtime => _times[^1];
    internal BlacksiteShipCrossingKind? Kind { get; } = null;
    /// <summary>
    /// Arc height g·t²/8 for a flight time t taken as 85% of half the planar length over
    /// flightSpeed; for example, length 6, flightSpeed 3 and gravity 9.81 give t = 0.85 and an apex
    /// near 0.89.
    /// </summary>
    internal float Apex { get; } = Mathf.Max(0f, -Physics.gravity.y) * (0.85f * (flightSpeed > 0f
        ? Vector3.ProjectOnPlane(linkEnd - linkStart, Vector3.up).magnitude / flightSpeed * 0.5f : 0f)) *
            (0.85f * (flightSpeed > 0f ? Vector3.ProjectOnPlane(linkEnd - linkStart, Vector3.up).magnitude /
                flightSpeed * 0.5f : 0f)) / 8f;

    internal BlacksiteLinkCrossing(
        Transform ship,
        BlacksiteLandingAccess access,
        Vector3 start,
        Vector3 end,
        Vector3 body,
        Vector3 lift,
        float duration,
        Vector3[] deck)
        : this(initPos: default, linkStart: default, linkEnd: default, 0f, 0f)
    {
        var climbs = end.y > start.y;
        // If the actor stands more than StartSlack from the lifted start, an extra lead point at
        // the body position goes first so the route begins where the actor is.
        var guarded = (body - (start + lift)).sqrMagnitude > StartSlack * StartSlack;
        var lead = guarded ? 1 : 0;
        var deckLength = 0;
        var lip = ship.TransformPoint(BlacksiteBoardingGeometry.LipStep);
        var cableTop = ship.TransformPoint(BlacksiteRappelGeometry.CableTopLocal);
        var ladderForward = ship.forward;
        float total;

        if (access.Hover && climbs)
        {
            Kind = BlacksiteShipCrossingKind.RopeAscend;
            _points = new Vector3[lead + 4];
            _points[lead + 1] = cableTop;
            _points[lead + 2] = lip;
        }
        else if (access.Hover)
        {
            Kind = BlacksiteShipCrossingKind.LipDrop;
            _points = new Vector3[lead + 4];
            _points[lead + 1] = lip;
            _points[lead + 2] = cableTop;
        }
        else if (climbs)
        {
            var ladder = BlacksiteLandingGearPolicy.Ladders[access.LadderIndex];
            var foot = ship.TransformPoint(new Vector3(ladder.Item2 + ladder.Item4 * 0.55f, 0f, ladder.Item3));
            var outward = ship.up;
            deckLength = deck?.Length ?? 0;
            Kind = BlacksiteShipCrossingKind.LadderUp;
            _points = new Vector3[lead + 4 + deckLength];
            ladderForward = ship.right * -ladder.Item4;
            // Intersects the line along ship.up through the ladder foot with the start and end
            // heights, giving the bottom and top of the ladder.
            _points[lead + 1] = foot + outward * ((start.y - foot.y) / outward.y);
            _points[lead + 2] = foot + outward * ((end.y - foot.y) / outward.y);
            for (var i = 0; i < deckLength; i++) _points[lead + 4 + i] = deck[i];
        }
        else
        {
            Kind = BlacksiteShipCrossingKind.LipDrop;
            _points = new Vector3[lead + 3];
            _points[lead + 1] = lip;
        }
        _ladderTop = _points.Length - 1 - deckLength;
        _points[lead] = start;
        _points[_ladderTop] = end;
        for (var i = lead; i < _points.Length; i++) _points[i] += lift;
        if (guarded) _points[0] = body;
        _fixedFacing = Vector3.ProjectOnPlane(ladderForward, Vector3.up).normalized;
        _times = new float[_points.Length];
        for (var i = 1; i <= _ladderTop; i++)
            _times[i] = _times[i - 1] + Vector3.Distance(_points[i - 1], _points[i]);
        total = _times[_ladderTop];
        // Cumulative distances are rescaled so the route up to the end point lasts exactly
        // duration, and the end time is then set to duration outright, which also covers a
        // zero-length route. Deck points after it add their distance over 2.2, so PlannedAirtime
        // includes the deck walk.
        for (var i = 1; i <= _ladderTop; i++) _times[i] = total > 0f ? _times[i] / total * duration : 0f;
        _times[_ladderTop] = Mathf.Max(0f, duration);
        for (var i = _ladderTop + 1; i < _points.Length; i++)
            _times[i] = _times[i - 1] + Vector3.Distance(_points[i - 1], _points[i]) / 2.2f;
    }

    /// <summary>
    /// The current segment's direction is used only while it is within 45 degrees of level and
    /// longer than 0.01; climbs and drops fall back to the fixed facing.
    /// </summary>
    internal Vector3? FacingHint => Kind == null ? _fixedFacing : Walked(_points[_segment + 1] - _points[_segment]) ??
        _fixedFacing;

    private static Vector3? Walked(Vector3 d)
    {
        var planar = Vector3.ProjectOnPlane(d, Vector3.up);
        return planar.sqrMagnitude > 1e-4f && planar.sqrMagnitude >= d.y * d.y ? planar.normalized : null;
    }

    internal BlacksiteLadderPhase LadderPhase => Kind == BlacksiteShipCrossingKind.LadderUp && OnLadder
        ? (BlacksiteLadderPhase)Mathf.Max(1, 4 + _segment + 1 - _ladderTop)
        : BlacksiteLadderPhase.None;

    internal bool OnLadder => _segment < _ladderTop;

    /// <summary>
    /// Ladder climbs take hands only from Mounting on, while any kind other than LipDrop always
    /// does.
    /// </summary>
    internal static bool ShipCrossingTakesHands(BlacksiteShipCrossingKind kind, BlacksiteLadderPhase phase) =>
        kind == BlacksiteShipCrossingKind.LadderUp ? phase >= BlacksiteLadderPhase.Mounting
        : kind != BlacksiteShipCrossingKind.LipDrop;

    internal bool Tick(Transform actor, float delta)
    {
        Elapsed += delta;
        if (Elapsed >= PlannedAirtime)
        {
            _segment = _points.Length - 2;
            actor.position = End;
            return true;
        }

        while (_segment < _points.Length - 2 && Elapsed >= _times[_segment + 1]) _segment++;
        var span = _times[_segment + 1] - _times[_segment];
        var fraction = span > 0f ? (Elapsed - _times[_segment]) / span : 1f;
        actor.position = Vector3.Lerp(_points[_segment], _points[_segment + 1], fraction) +
            (Kind == null && _segment == 1 ? Vector3.up * (4f * Apex * fraction * (1f - fraction)) : Vector3.zero);
        return false;
    }
}
