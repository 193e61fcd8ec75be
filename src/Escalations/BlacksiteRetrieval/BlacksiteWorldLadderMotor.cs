using System;
using UnityEngine;

namespace TelviVia.Escalations.BlacksiteRetrieval;

internal sealed class BlacksiteWorldLadderMotor
{
    private readonly Vector3[] _points;
    /// <summary>
    /// Index of the point he is walking toward. It steps down while returning; -1 marks the route
    /// as dropped and Length marks it as complete.
    /// </summary>
    private int _point = 1;
    private float _blocked, _elapsed;
    private bool _returning;
    private readonly float _verticalSpeed;
    private const float VerticalSegmentThreshold = 0.15f;

    // Whether any ladder/stairs segment has been traversed yet. Distinguishes
    // approaching the foot of the ladder from dismounting back down from the
    // upper landing once you have climbed up it.
    private bool _hasClimbed;

    // Once the route is blocked (or the ladder timed out) the soldier is only
    // dropped where the floor actually supports him. While settling, the route
    // still owns him and walks him back down; the drop happens once he is
    // supported or the settle time has run out.
    private bool _settling;
    private float _settle;
    private readonly float _settleSeconds;
    private const float MountRiseMetres = 0.24f;

    // Direction the rungs run. The chest has to turn with the climb.
    private readonly Vector3 _rungFacing;

    internal bool Returning => _returning;
    internal bool Settling => _settling;
    internal bool Aborted { get; private set; }

    // What the route has got his body doing at `position`: nothing once the
    // route is over, approaching or dismounting when level with the next point,
    // otherwise mounting just above the previous point or climbing.
    internal BlacksiteLadderPhase PhaseAt(Vector3 position)
    {
        // Past either end the route no longer holds him, so there is no phase at all.
        if (_point < 0 || _point >= _points.Length) return BlacksiteLadderPhase.None;
        if (Mathf.Abs(_points[_point].y - position.y) <= VerticalSegmentThreshold)
            return _hasClimbed
                ? BlacksiteLadderPhase.Dismounting
                : BlacksiteLadderPhase.Approaching;
        // Returning, or more than 0.24 m above the previous point, counts as climbing. Only the
        // first 0.24 m of rise above the last point is mounting.
        if (_returning || _point <= 0 ||
            Mathf.Abs(position.y - _points[_point - 1].y) > MountRiseMetres)
            return BlacksiteLadderPhase.Climbing;
        return BlacksiteLadderPhase.Mounting;
    }

    internal string Reason { get; private set; }

    // The last point of the route, the point he is walking to.
    internal Vector3 Goal => _points[^1];

    // Which way his chest should be square: along the rungs while on the route,
    // and along the final walk once he is on its last segment.
    internal Vector3 Facing
        => !_returning && _point >= _points.Length - 1
            ? Vector3.ProjectOnPlane(_points[^1] - _points[^2], Vector3.up).normalized
            : _rungFacing;

    internal float PausedSeconds { get; private set; }
    internal float BlockedSeconds { get; private set; }

    /// <summary>
    /// The default rung facing is the level part of the first segment, so this overload needs at
    /// least two points.
    /// </summary>
    internal BlacksiteWorldLadderMotor(Vector3[] points, float verticalSpeed = 1.2f)
        : this(points, Vector3.ProjectOnPlane(points[1] - points[0], Vector3.up), verticalSpeed)
    { }

    internal BlacksiteWorldLadderMotor(Vector3[] points, Vector3 rungFacing, float verticalSpeed = 1.2f) {
        _points = (Vector3[])points.Clone();
        _verticalSpeed = verticalSpeed;
        _rungFacing = Vector3.ProjectOnPlane(rungFacing, Vector3.up).normalized;
        float path = 0;
        for (int i = 1; i < _points.Length; i++) path += Vector3.Distance(_points[i - 1], _points[i]);
        // He gets as long to settle as walking the whole route at ladder speed would take. For
        // example, a 6 m route at 1.2 m/s gives 5 s; a speed of zero or less gives no settle time
        // at all.
        _settleSeconds = verticalSpeed > 0 ? path / verticalSpeed : 0;
    }

    internal BlacksitePassageResult Tick(
        Transform actor, float delta, int mask, bool paused,
        Func<Vector3, bool> canEnter, Func<bool> canRetreat = null)
    {
        if (_point < 0) return BlacksitePassageResult.Blocked;
        if (_point >= _points.Length) return BlacksitePassageResult.Complete;

        if (_settling) {
            _settle += delta;
            // Paused time still counts against the settle time, so a pause cannot keep an
            // unsupported soldier on the route forever.
            if (paused) PausedSeconds += delta;
            if (_settle >= _settleSeconds) return FinishBlocked();
            if (paused) return BlacksitePassageResult.Moving;
        }
        else {
            if (paused) {
                PausedSeconds += delta;
                return BlacksitePassageResult.Moving;
            }

            _elapsed += delta;
            // Past 60 s he turns back once if a retreat is allowed. If he is already returning, or
            // a retreat is refused, the route drops into settling instead.
            if (_elapsed > 60)
                if (!_returning && (canRetreat == null || canRetreat()))
                    Retreat("world ladder exceeded 60 seconds");
                else return BeginSettle(actor, mask, "world ladder exceeded 60 seconds");
        }

        // One long frame is capped at 0.2 s of movement, so a hitch cannot throw him far along the
        // route.
        float remaining = Mathf.Min(delta, 0.2f);
        // The guard bounds the loop when steps keep making tiny progress.
        for (int guard = 0; guard < 64 && remaining > 0.00001f; guard++) {
            // Skips every point he already stands on, in the current direction, before he moves.
            while (_point >= 0 && _point < _points.Length &&
                   Vector3.Distance(actor.position, _points[_point]) < 0.015f)
                _point += _returning ? -1 : 1;
            if (_point < 0) return FinishBlocked();
            if (_point == _points.Length) return BlacksitePassageResult.Complete;

            // The rungs. Walking them at floor speed knocked the soldier
            // backwards off the ladder the moment he reached the foot of it.
            int previous = _point + (_returning ? 1 : -1);
            bool vertical = previous >= 0 && previous < _points.Length &&
                Mathf.Abs(_points[_point].y - _points[previous].y) > VerticalSegmentThreshold;
            float speed = vertical ? _verticalSpeed : 3.6f;
            // Each step is capped at 0.12 m, so the physics check only ever tests a short segment.
            var candidate = Vector3.MoveTowards(actor.position, _points[_point], Mathf.Min(speed * remaining, 0.12f));
            if (BlacksitePhysicalStep.ClearSegment(actor, actor.position, candidate, mask, null, out var hit) &&
                (canEnter == null || canEnter(candidate)))
            {
                // Time is charged by the distance actually covered. For example, 0.12 m at 3.6 m/s
                // uses about 0.033 s of the time remaining.
                remaining -= Vector3.Distance(actor.position, candidate) / speed;
                _hasClimbed |= vertical;
                actor.position = candidate;
                _blocked = 0;
            }
            else {
                // The blocked timer counts whole frame time, not the capped movement time, and any
                // successful step resets it to zero.
                _blocked += delta;
                BlockedSeconds += delta;
                if (_blocked < 6) return BlacksitePassageResult.Moving;
                // A block during settling drops him at once rather than waiting out the settle
                // time.
                if (_settling) return FinishBlocked();
                // After 6 s blocked he retreats at most once. A returning soldier stays blocked
                // and keeps reporting Moving until the 60 s timeout or a later success.
                if (!_returning && (canRetreat == null || canRetreat()))
                    Retreat("world ladder blocked by " + (hit != null ? hit.name : "another actor"));
                return BlacksitePassageResult.Moving;
            }
        }

        return BlacksitePassageResult.Moving;
    }

    private BlacksitePassageResult BeginSettle(Transform actor, int mask, string reason)
    {
        Aborted = true;
        Reason = reason;
        // If he is already standing somewhere supported, he is dropped at once with no walk back.
        if (Supported(actor, mask)) return FinishBlocked();
        if (!_returning) {
            _returning = true;
            // Turns him back toward the point he came from, never below the first point.
            _point = Mathf.Max(0, _point - 1);
        }
        _settling = true;
        _settle = 0;
        _blocked = 0;
        return BlacksitePassageResult.Moving;
    }

    private BlacksitePassageResult FinishBlocked()
    {
        _settling = false;
        _point = -1;
        return BlacksitePassageResult.Blocked;
    }

    // Level with where the route begins, or standing on something almost level
    // with it.
    private bool Supported(Transform actor, int mask)
    {
        // Level with the route start counts as supported without a ground probe.
        if (Mathf.Abs(actor.position.y - _points[0].y) <= VerticalSegmentThreshold) return true;
        // Ground must be within 0.32 m of his feet, probed down to 0.6 m.
        return BlacksiteLandingGeometry.Ground(actor.position, 0.6f, mask, null, out var hit)
            && Mathf.Abs(hit.point.y - actor.position.y) <= 0.32f;
    }

    private void Retreat(string reason)
    {
        // Moving back one point makes him head for the point he just left; both timers restart for
        // the trip back.
        Reason = reason; _returning = true; _point = Mathf.Max(0, _point - 1);
        _elapsed = _blocked = 0;
    }
}
