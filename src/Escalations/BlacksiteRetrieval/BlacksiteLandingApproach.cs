/*
 * Plans a walkable route from a start point beside a planned hull to a blacksite entrance and
 * back, and holds fixed landing-gear constants. BlacksiteLandingApproach works as a step-by-step
 * state machine: each Advance call either builds the next RouteCheck leg or advances the current
 * one by a bounded number of samples. Each route option is a list of stops that always ends at the
 * entrance. The option's approach legs run in order, and then a return check walks the recorded
 * samples in reverse back to the start. If any leg fails, the reason is recorded and the next
 * option is tried. On success the samples are compacted into Waypoints, which TryUpcomingLadder
 * can later scan for a ladder ahead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    sealed class BlacksiteLandingApproach
    {
        readonly Vector3 _origin;
        readonly Vector3 _start;
        readonly BlacksiteEntranceApproach _entrance;
        readonly Quaternion _rotation;
        readonly int _mask;
        readonly bool _hover;

        /// <summary>
        /// The leg currently being stepped. Null means the next Advance builds a leg instead of
        /// stepping one.
        /// </summary>
        BlacksiteLandingGeometry.RouteCheck _leg;
        /// <summary>
        /// Stops for the current option, or null until the next Advance rebuilds them. The entrance
        /// nav point is always the last entry.
        /// </summary>
        Vector3[] _stops;
        Vector3 _legFrom;
        /// <summary>
        /// Route option index. Option 0 goes direct; 1 and 2 add one side stop (side -1 and +1); 3
        /// and 4 add two side stops.
        /// </summary>
        int _option;
        int _stop;
        bool _returning;
        /// <summary>
        /// Samples from the successful approach legs of the current option, in walking order. The
        /// return check uses them reversed.
        /// </summary>
        readonly List<Vector3> _samples = new List<Vector3>();
        /// <summary>
        /// Kept across options, so the final Reason lists every option that failed.
        /// </summary>
        readonly List<string> _failedOptions = new List<string>();

        internal bool Complete { get; private set; }
        internal bool Success { get; private set; }
        internal string Reason { get; private set; }
        internal float Metres { get; private set; }
        internal Vector3[] Waypoints { get; private set; }

        internal BlacksiteLandingApproach(
            Vector3 origin,
            Quaternion rotation,
            Vector3 start,
            BlacksiteEntranceApproach entrance,
            int mask,
            bool hover = false)
        {
            _origin = origin; _rotation = rotation; _start = start; _entrance = entrance; _mask = mask; _hover = hover;
        }

        /// <summary>
        /// A hovering approach forbids nothing. Otherwise any point inside the hull's ground
        /// footprint, with a 0.5 margin, is rejected.
        /// </summary>
        bool Forbidden(Vector3 point) =>
            !_hover
            && BlacksiteHullBlockers.InsideGroundFootprint(_origin, _rotation, point, 0.5f);

        internal bool NextAdvanceBuildsLeg => !Complete && _leg == null;

        /// <summary>
        /// Callers keep calling this until Complete. Complete with Success false means every option
        /// failed, and Reason then joins all their failure messages.
        /// </summary>
        internal void Advance(int samples = 12)
        {
            if (Complete)
            {
                return;
            }
            if (_leg == null)
            {
                if (_stops == null)
                {
                    // When hovering, only the direct option 0 is tried.
                    if (_option >= (_hover ? 1 : 5))
                    {
                        Complete = true;
                        return;
                    }
                    _samples.Clear();
                    _stop = 0;
                    _returning = false;
                    _legFrom = _start;
                    // Example: option 3 gives side -1 and the offsets (-9,0,16) and (-9,0,-16),
                    // rotated by the hull rotation around the origin.
                    float side = _option % 2 == 1 ? -1f : 1f;
                    Vector3[] offsets = _option == 0 ? Array.Empty<Vector3>()
                        : _option <= 2 ? new[] { new Vector3(side * 9f, 0f, 16f) }
                        : new[] { new Vector3(side * 9f, 0f, 16f), new Vector3(side * 9f, 0f, -16f) };
                    List<Vector3> stops = new List<Vector3>();
                    foreach (Vector3 offset in offsets)
                    {
                        Vector3 probe = _origin + _rotation * offset;
                        // The probe starts at the start height, so the ground search and floor
                        // snap begin from the walking level.
                        probe.y = _start.y;
                        if (!BlacksiteLandingGeometry.Ground(probe, 5f, _mask, null, out RaycastHit hit) ||
                            !BlacksiteLandingGeometry.TryFloorNav(hit.point, _mask, out Vector3 floor, 0.6f))
                        {
                            FailOption("no supported approach beside the planned hull");
                            return;
                        }
                        stops.Add(floor);
                    }
                    stops.Add(_entrance.Nav);
                    _stops = stops.ToArray();
                }
                if (_returning)
                {
                    // The return leg starts at the last approach sample, ends at _start and is
                    // given the reversed samples.
                    Vector3[] reverse = _samples.AsEnumerable().Reverse().ToArray();
                    _leg = new BlacksiteLandingGeometry.RouteCheck(
                        BlacksitePhysicalStep.ProbeTransform, reverse[0], _start, _mask,
                        float.PositiveInfinity, Forbidden, reverse);
                    return;
                }
                // Only the final stop uses the entrance overload. Intermediate stops are plain
                // point-to-point checks.
                _leg = Leg(_legFrom, _stops[_stop], _stop == _stops.Length - 1);
                return;
            }
            _leg.Advance(samples);
            if (!_leg.Complete)
            {
                return;
            }
            // A failure on any leg, including the return, abandons the whole option.
            if (!_leg.Success)
            {
                FailOption((_returning ? "return: " : "approach: ") + _leg.Reason);
                return;
            }
            if (_returning)
            {
                // Waypoints come only from the approach samples. The return check adds no samples,
                // and Metres counts approach legs only.
                Waypoints = Compact(_samples);
                Reason = null; Success = true; Complete = true;
                return;
            }
            Metres += _leg.WalkedMetres;
            // Every leg after the first begins at the previous leg's end position, so its first
            // sample is skipped to avoid a duplicate point.
            _samples.AddRange(_leg.Samples.Skip(_samples.Count == 0 ? 0 : 1));
            // The next leg starts where this one actually ended, not at the planned stop.
            _legFrom = _leg.EndPosition;
            _leg = null;
            if (++_stop < _stops.Length)
            {
                return;
            }
            _returning = true;
        }

        BlacksiteLandingGeometry.RouteCheck Leg(Vector3 from, Vector3 to, bool entrance)
        {
            if (!entrance)
            {
                return new BlacksiteLandingGeometry.RouteCheck(
                    BlacksitePhysicalStep.ProbeTransform, from, to, _mask,
                    float.PositiveInfinity, Forbidden);
            }
            return new BlacksiteLandingGeometry.RouteCheck(
                BlacksitePhysicalStep.ProbeTransform, from, _entrance, _mask, Forbidden);
        }

        /// <summary>
        /// Clearing _stops and _leg makes the next Advance rebuild stops for the following option.
        /// Samples are cleared during that rebuild.
        /// </summary>
        void FailOption(string reason)
        {
            _failedOptions.Add("option=" + _option + ": " + reason);
            Reason = string.Join("; ", _failedOptions);
            _option++;
            _leg = null;
            _stops = null;
            Metres = 0f;
        }

        /// <summary>
        /// Keeps the first sample, the last sample, any sample reached after at least 1 of
        /// accumulated length, and any corner where direction turns more than 12 degrees. Example:
        /// straight samples 0.3 apart keep index 4 (1.2), then index 8. Expects at least one
        /// sample.
        /// </summary>
        static Vector3[] Compact(List<Vector3> samples)
        {
            List<Vector3> output = new List<Vector3> { samples[0] };
            float length = 0f;
            for (int index = 1; index < samples.Count; index++)
            {
                length += Vector3.Distance(samples[index - 1], samples[index]);
                bool corner = index + 1 < samples.Count
                    && Vector3.Angle(samples[index] - samples[index - 1], samples[index + 1] - samples[index]) > 12f;
                if (length >= 1f || corner || index == samples.Count - 1)
                {
                    output.Add(samples[index]);
                    length = 0f;
                }
            }
            return output.ToArray();
        }

        /// <summary>
        /// Finds the waypoint nearest to current within 6, then walks forward when outbound or
        /// backward otherwise, testing each consecutive pair with TryMatch. Returns false if no
        /// waypoint is near, if the walk reaches a point more than 5 from current, or if it reaches
        /// the end of the array.
        /// </summary>
        internal static bool TryUpcomingLadder(
            Vector3[] points, Vector3 current, bool outbound, int mask,
            out BlacksiteWorldLadder ladder, out Vector3[] climb)
        {
            ladder = null; climb = null;
            if (points == null)
            {
                return false;
            }
            int near = -1;
            // This is a squared distance, so the search radius is 6.
            float nearest = 36f;
            for (int index = 0; index < points.Length; index++)
            {
                float d = (current - points[index]).sqrMagnitude;
                if (d < nearest) { nearest = d; near = index; }
            }
            if (near < 0)
            {
                return false;
            }
            int direction = outbound ? 1 : -1;
            // The bound stops one short of the end, so the pair index index + direction always
            // stays inside the array.
            for (int index = near; index + direction >= 0 && index + direction < points.Length; index += direction)
            {
                if (Vector3.Distance(current, points[index]) > 5f)
                {
                    return false;
                }
                if (BlacksiteWorldLadder.TryMatch(points[index], points[index + direction], mask, out ladder, out climb))
                {
                    return true;
                }
            }
            return false;
        }
    }

    static class BlacksiteLandingGearPolicy
    {
        internal const float DefaultFootToDeck = 3.8754850f;
        internal const float MinFootToDeck = 3.6963250f;

        /// <summary>
        /// Ignores all three measurements and always returns DefaultFootToDeck with a fixed note.
        /// </summary>
        internal static float ResolveFootToDeck(
            float MainModelOffset, float MainPhysicsRadius, float MainBackLeftFootY, out string note)
        {
            note = "measured BlacksiteGeometryV2 foot depth; crew datum is diagnostic only";
            return DefaultFootToDeck;
        }

        internal const float MaxFootToDeck = 3.8754850f;
        internal const float ContactTolerance = 0.20f;
        internal const float MaximumTilt = 8f;
        internal const float LowestRung = -5.9138850f;
        internal const float FootSpreadMax = 0.75f;
        internal const float FootMinNormalY = 0.8f;
        internal const float CatwalkUnderside = -0.23f;
        internal const float BellySkin = 0.15f;
        internal const float DropZ = 12.65f;
        internal const float DropUnevenMax = 0.35f;
        internal const float DropMinHeight = 0.15f;
        internal const float DropCeilingAbove = 0.8f;
        /// <summary>
        /// With the default depth: 3.875485 + 0.8 = 4.675485.
        /// </summary>
        internal static float DropCeiling(float footToDeck) { return footToDeck + DropCeilingAbove; }
        /// <summary>
        /// With the default depth: 3.875485 - 0.23 - 0.15 = 3.495485.
        /// </summary>
        internal static float BellyDepth(float footToDeck) { return footToDeck + CatwalkUnderside - BellySkin; }

        /// <summary>
        /// Four depths, the same count as Feet. Only the last one uses MinFootToDeck.
        /// </summary>
        internal static readonly float[] FootDepths =
        {
            DefaultFootToDeck, DefaultFootToDeck, DefaultFootToDeck, MinFootToDeck,
        };

        internal static readonly (string Name, float X, float Z)[] Feet =
        {
            ("FL", -2.87548f, 3.75275f),
            ("FR", 3.10958f, 3.48123f),
            ("BL", -3.67948f, -5.82525f),
            ("BR", 3.57364f, -5.86816f),
        };

        internal const float LadderMountOut = 1.2f;
        internal const float LadderNodeOut = 0.55f;
        internal const float LadderTopIn = 0.55f;
        internal static readonly (string Name, float X, float Z, float Side)[] Ladders =
        {
            ("starboard", 6f, -4.73f, 1f),
            ("port", -4.5f, 8.1f, -1f),
        };
        internal const float LadderZoneRadius = 3.5f;
        internal const float CatwalkTop = -0.07f;
        internal const float CatwalkHalfWidth = 6.1f;
        internal const float CatwalkHalfLength = 11.72f;

        internal const float ClimbSpeed = 1.2f;
        internal const float MountTurnSeconds = 0.2f;
        internal const float RopeSecondsPerTenMetres = 1.3f;
        internal const float LipDropSeconds = 0.5f;
        internal const float JumpStandingAirtime = 0.67f;
        internal const float JumpTakeoffNormalizedTime = 0.343f;
        internal const float JumpClipMinimumCrossingSeconds = 0.6f;
        /// <summary>
        /// The square root is about 6.41; divided by ClimbSpeed 1.2 this gives about 5.34 seconds.
        /// </summary>
        internal static readonly float LongestBoardCrossingSeconds =
            (float)Math.Sqrt(41.090427398681640) / ClimbSpeed;
    }
}
