/*
 * Plans navmesh routes for a traveller and reduces each plan to a BlacksiteRouteVerdict. Route
 * stays in one world through SameWorld, or tries each entrance pair in AcrossWorlds when the goal
 * lies on the other side of the inside/outside split. SameWorld starts from a plain Walk and,
 * indoors, tries an elevator ride or an operable door when that walk falls short, chaining pieces
 * with Join and keeping the winner by Better. Every Walk fills the shared Corners and Legs
 * buffers, and the shared Scratch path when no path is passed. A caller-supplied path is re-walked
 * at the end so it holds the chosen route's first leg.
 */
using System;
using BepInEx.Logging;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    internal static class BlacksiteReachability
    {
        /// <summary>
        /// Radius searched for an operable door around the end of a partial route or of the walk
        /// toward a gate.
        /// </summary>
        private const float DoorFrontierMetres = 2.5f;
        /// <summary>
        /// How far NavMesh.SamplePosition may move the doorway point in RouteThroughGate before the
        /// gate is given up.
        /// </summary>
        private const float GateSampleMetres = 2f;
        /// <summary>
        /// A planning start this close to the soldier's own position counts as its body in
        /// OnRefusedLink.
        /// </summary>
        private const float BodyMetres = 0.5f;

        internal const int NonSmartAgentLinkArea = 25;
        /// <summary>
        /// Every area bit set except bit 25, so a path planned with this mask avoids navmesh area
        /// 25.
        /// </summary>
        internal const int SoldierAreaMask = ~(1 << NonSmartAgentLinkArea);
        /// <summary>
        /// Size of the corner and leg buffers; GetCornersNonAlloc writes at most this many corners,
        /// so JudgedWhole treats a path that fills them as partial.
        /// </summary>
        internal const int MaxJudgedCorners = 256;

        /// <summary>
        /// Shared by every call: Scratch serves callers that pass no path, and Corners and Legs are
        /// overwritten by each Walk, which copies what it needs into the verdict before returning.
        /// </summary>
        private static readonly NavMeshPath Scratch = new NavMeshPath();
        private static readonly Vector3[] Corners = new Vector3[MaxJudgedCorners];
        private static readonly BlacksiteRouteLeg[] Legs = new BlacksiteRouteLeg[MaxJudgedCorners];

        /// <summary>
        /// A null goalOutside, or one matching the traveller's side, keeps the route in one world;
        /// the cross-world entrance choice is discarded here.
        /// </summary>
        internal static BlacksiteRouteVerdict Route(in BlacksiteTraveller traveller, Vector3 from, Vector3 to, NavMeshPath path = null, bool? goalOutside = null)
        {
            if (goalOutside is bool outside && outside != traveller.Outside)
            {
                return AcrossWorlds(in traveller, from, to, path, out _, out _, out _);
            }

            return SameWorld(in traveller, from, to, path);
        }

        internal static bool TryChooseEntrance(in BlacksiteTraveller traveller, Vector3 from, Vector3 to, out EntranceTeleport entrance, out Vector3 approach, out Vector3 exit)
        {
            // No path is passed, so no caller path is written; the entrance out-value is only set
            // when a candidate improved the best verdict, otherwise it stays null.
            return AcrossWorlds(in traveller, from, to, null, out entrance, out approach, out exit).Planned && entrance != null;
        }

        private static BlacksiteRouteVerdict AcrossWorlds(in BlacksiteTraveller traveller, Vector3 from, Vector3 to, NavMeshPath path, out EntranceTeleport chosen, out Vector3 chosenApproach, out Vector3 chosenExit)
        {
            chosen = null;
            chosenApproach = default;
            chosenExit = default;

            // Returned unchanged for non-soldiers and when no entrance pair yields a reachable
            // first leg and a planned second leg.
            var best = BlacksiteRouteVerdict.Unsupported(BlacksiteRouteGap.NoTransition);
            if (traveller.Kind != BlacksiteTravellerKind.Soldier)
            {
                return best;
            }

            // The leg after the exit is planned as a soldier on the opposite side, keeping the
            // same area mask.
            var destination = BlacksiteTraveller.Soldier(!traveller.Outside, traveller.AreaMask);
            // walked is where the caller's path currently ends; foundEnd is where the best
            // candidate's first leg ends.
            var walked = new Vector3();
            var foundEnd = new Vector3();
            var count = BlacksiteEntranceInteraction.RouteEntranceCount;
            // The two passes differ only in the flag handed to TryGetRoutePair; the second runs
            // only when the first found no reachable route.
            for (var pass = 0; pass < 2; pass++)
            {
                for (var index = 0; index < count; index++)
                {
                    if (!BlacksiteEntranceInteraction.TryGetRoutePair(index, traveller.Outside, pass == 0, from, out var candidate, out var approach, out var exit))
                    {
                        continue;
                    }

                    var first = SameWorld(in traveller, from, approach, path);
                    // If the first leg itself used a ride or door, the path SameWorld left ends at
                    // that transition's entry, not at the approach, so that entry is recorded.
                    walked = FirstLegEnd(in first, approach);
                    if (!first.Reachable)
                    {
                        continue;
                    }

                    // The leg beyond the exit only needs to be planned, so a partial arrival on
                    // the far side is still a candidate.
                    var second = SameWorld(in destination, exit, to, null);
                    if (!second.Planned)
                    {
                        continue;
                    }

                    // Passing an entrance adds no distance; the entrance itself travels as the
                    // handle.
                    var through = new BlacksiteRouteTransition(BlacksiteRouteLegKind.Entrance, approach.x, approach.y, approach.z, exit.x, exit.y, exit.z, 0f, candidate);
                    var total = BlacksiteRouteVerdict.Join(in first, in through, in second);
                    if (!BlacksiteRouteVerdict.Better(in total, in best))
                    {
                        continue;
                    }

                    best = total;
                    foundEnd = walked;
                    chosen = candidate;
                    chosenApproach = approach;
                    chosenExit = exit;

                    // The first reachable entrance ends the search, even if a later one would be
                    // shorter.
                    if (best.Reachable)
                    {
                        return best;
                    }
                }
            }

            // Later candidates overwrote the caller's path; walking again to the chosen first-leg
            // end restores it, unless the last write already ended there.
            if (path != null && best.Planned && walked != foundEnd)
            {
                Walk(in traveller, from, foundEnd, path);
            }

            return best;
        }

        internal static BlacksiteRouteVerdict Walk(in BlacksiteTraveller traveller, Vector3 from, Vector3 to, NavMeshPath path = null)
        {
            // Without a caller path the shared Scratch is written, so its corners last only until
            // the next such call.
            path ??= Scratch;
            path.ClearCorners();

            // A soldier standing on an elevator link it cannot back off from gets no path at all.
            if (OnRefusedLink(traveller.Member, from))
            {
                return BlacksiteRouteVerdict.Unsupported(BlacksiteRouteGap.RefusedLink);
            }

            try
            {
                if (!NavMesh.CalculatePath(from, to, traveller.AreaMask, path) || path.status == NavMeshPathStatus.PathInvalid)
                {
                    return BlacksiteRouteVerdict.Unsupported(BlacksiteRouteGap.NoPath);
                }
            }
            catch
            {
                // Any exception from CalculatePath is reported the same way as a failed or invalid
                // path.
                return BlacksiteRouteVerdict.Unsupported(BlacksiteRouteGap.NoPath);
            }

            var count = path.GetCornersNonAlloc(Corners);
            if (count == 0)
            {
                return BlacksiteRouteVerdict.Unsupported(BlacksiteRouteGap.NoPath);
            }

            // Both checks read the corners just copied: outdoors a flood can refuse the route,
            // indoors a path that moves into the elevator car column is refused.
            if (traveller.Outside
                ? Flooded(from.y, to.y, count)
                : EntersCar(count))
            {
                return BlacksiteRouteVerdict.Unsupported(traveller.Outside
                    ? BlacksiteRouteGap.Flooded
                    : BlacksiteRouteGap.RefusedLink);
            }

            // Each leg joins a corner to the one before it, so n corners give n−1 legs (three
            // corners give 0→1 and 1→2); a single corner gives one zero-length leg so Judge still
            // has an entry and an end.
            var fitted = 0;
            for (var i = 0; i < count; i++)
            {
                var start = Corners[i > 0 ? i - 1 : 0];
                var end = Corners[i];
                if (i == 0 && count > 1)
                {
                    continue;
                }

                Legs[fitted++] = new BlacksiteRouteLeg(start.x, start.y, start.z, end.x, end.y, end.z);
            }

            // Reachable only when the path is complete and not cut off by the buffer; otherwise
            // partial, with a straight-line remainder to the goal.
            return BlacksiteRouteVerdict.Judge(Legs, fitted, JudgedWhole(path.status == NavMeshPathStatus.PathComplete, count), to.x, to.y, to.z);
        }

        private static BlacksiteRouteVerdict SameWorld(in BlacksiteTraveller traveller, Vector3 from, Vector3 to, NavMeshPath path)
        {
            // Outdoor travellers and any directly reachable goal get the plain walk back; only an
            // indoor shortfall tries a ride or a door.
            var best = Walk(in traveller, from, to, path);
            if (best.Reachable || traveller.Outside)
            {
                return best;
            }

            // Both start at the goal because the caller's path, if any, now holds the direct walk.
            var walked = to;
            var previousEnd = to;
            if (traveller.MayRide && BlacksiteElevatorInteraction.TryGetCar(out var left, out var right, out var handle))
            {
                // Makes left the car point nearer in height to the start, so the first attempt
                // boards at the near end; with from.y 0, left.y 10 and right.y 1, boarding happens
                // at height 1. The swap at the loop's end tries the other direction.
                if (Mathf.Abs(from.y - right.y) < Mathf.Abs(from.y - left.y))
                {
                    (left, right) = (right, left);
                }

                for (var attempt = 0; attempt < 2; attempt++)
                {
                    var first = Walk(in traveller, from, left, path);
                    walked = left;
                    if (first.Reachable)
                    {
                        // The leg after the ride goes to Scratch so the caller's path keeps the
                        // walk to the car.
                        var second = Walk(in traveller, right, to);
                        if (second.Planned)
                        {
                            // The ride is counted as the vertical gap between the car points, e.g.
                            // heights 1 and 10 add 9 metres.
                            var ride = new BlacksiteRouteTransition(BlacksiteRouteLegKind.ElevatorCar, left.x, left.y, left.z, right.x, right.y, right.z, Mathf.Abs(left.y - right.y), handle);
                            var total = BlacksiteRouteVerdict.Join(in first, in ride, in second);
                            if (BlacksiteRouteVerdict.Better(in total, in best))
                            {
                                best = total;
                                previousEnd = left;

                                if (best.Reachable)
                                {
                                    return best;
                                }
                            }
                        }
                    }

                    (left, right) = (right, left);
                }
            }

            // The door search starts from wherever the best route so far, possibly a ride, stops
            // short.
            if (traveller.Kind == BlacksiteTravellerKind.Soldier && best.Reach == BlacksiteRouteReach.PartialFrontier &&
                BlacksiteDoorInteraction.TryGetOperableDoor(new Vector3(best.EndX, best.EndY, best.EndZ), DoorFrontierMetres, out var door, out var doorway, out var beyond))
            {
                var first = Walk(in traveller, from, doorway, path);
                walked = doorway;
                // If the doorway cannot be reached, the first result stands in for the second and
                // the Reachable check below rejects the candidate.
                var second = first.Reachable ? Walk(in traveller, beyond, to) : first;
                var through = new BlacksiteRouteTransition(BlacksiteRouteLegKind.OperableDoor, doorway.x, doorway.y, doorway.z, beyond.x, beyond.y, beyond.z, 0f, door);
                var total = BlacksiteRouteVerdict.Join(in first, in through, in second);
                if (first.Reachable && second.Planned && BlacksiteRouteVerdict.Better(in total, in best))
                {
                    best = total;
                    previousEnd = doorway;
                }
            }

            // Rewrites the caller's path when the last walk into it was to a point other than the
            // chosen route's first-leg end, including the goal when the direct walk remains best.
            if (path != null && best.Planned && walked != previousEnd)
            {
                Walk(in traveller, from, previousEnd, path);
            }

            return best;
        }

        /// <summary>
        /// For an indoor soldier without a reachable direct route, tries the operable door near a
        /// given doorway; any failed step returns the direct verdict.
        /// </summary>
        internal static BlacksiteRouteVerdict RouteThroughGate(in BlacksiteTraveller traveller, Vector3 from, Vector3 to, Vector3 doorway)
        {
            var direct = SameWorld(in traveller, from, to, null);
            if (direct.Reachable || traveller.Kind != BlacksiteTravellerKind.Soldier || traveller.Outside ||
                !NavMesh.SamplePosition(doorway, out var gate, GateSampleMetres, traveller.AreaMask))
            {
                return direct;
            }

            // The walk toward the gate only needs to be planned, since only its end point is used
            // to find the door.
            var approach = Walk(in traveller, from, gate.position, null);
            if (!approach.Planned ||
                !BlacksiteDoorInteraction.TryGetOperableDoor(new Vector3(approach.EndX, approach.EndY, approach.EndZ), DoorFrontierMetres, out var door, out var nearSide, out var beyond))
            {
                return direct;
            }

            var first = Walk(in traveller, from, nearSide, null);
            // When the door's near side is unreachable, it is tried from the other side with the
            // two sides exchanged.
            if (!first.Reachable)
            {
                (nearSide, beyond) = (beyond, nearSide);
                first = Walk(in traveller, from, nearSide, null);
                if (!first.Reachable)
                {
                    return direct;
                }
            }

            var second = Walk(in traveller, beyond, to, null);
            var via = new BlacksiteRouteTransition(BlacksiteRouteLegKind.OperableDoor, nearSide.x, nearSide.y, nearSide.z, beyond.x, beyond.y, beyond.z, 0f, door);
            var total = BlacksiteRouteVerdict.Join(in first, in via, in second);
            // The door route wins only when the leg beyond it is planned and it ranks better than
            // the direct verdict.
            if (!second.Planned || !BlacksiteRouteVerdict.Better(in total, in direct))
            {
                return direct;
            }

            return total;
        }

        private static Vector3 FirstLegEnd(in BlacksiteRouteVerdict route, Vector3 to)
        {
            // A route with a transition ends its first walked leg at that transition's entry;
            // otherwise the leg runs to the given point.
            return route.Next.Exists ? new Vector3(route.Next.EntryX, route.Next.EntryY, route.Next.EntryZ) : to;
        }

        private static bool OnRefusedLink(BlacksiteSoldierAI member, Vector3 from)
        {
            if (member == null)
            {
                return false;
            }

            var navigator = member.agent;
            var origin = member.transform.position;
            // Applies only while the agent is live and on an off-mesh link, and the plan starts
            // within 0.5 m of its body: 0.4 m away qualifies, 0.6 m does not.
            if (navigator == null || !navigator.enabled || !navigator.isOnNavMesh || !navigator.isOnOffMeshLink || (from - origin).sqrMagnitude > BodyMetres * BodyMetres)
            {
                return false;
            }

            try
            {
                var data = navigator.currentOffMeshLinkData;
                // Refused only when the elevator owns the link and no back-off point exists; any
                // exception counts as not refused.
                return BlacksiteElevatorInteraction.OwnsOffMeshLink(data, navigator.navMeshOwner) &&
                       !BlacksiteSoldierAI.BlacksiteNavigator.TryBackOffPoint(data, origin, out _);
            }
            catch
            {
                return false;
            }
        }

        private static bool EntersCar(int count)
        {
            // Fewer than two corners, no car column, or a start already inside the column never
            // refuses; otherwise any later corner inside the column does.
            if (count < 2 || !BlacksiteElevatorInteraction.TryGetCarColumn(out var column) || column.Contains(Corners[0]))
            {
                return false;
            }

            for (var index = 1; index < count; index++)
            {
                if (column.Contains(Corners[index]))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool Flooded(float startY, float goalY, int count)
        {
            if (!BlacksiteHazardAwareness.TryGetFlood(out var flood))
            {
                return false;
            }

            // The goal height is included, so a goal below every corner still sets the lowest
            // point passed to FloodRefusesRoute.
            var lowest = goalY;
            for (var index = 0; index < count; index++)
            {
                lowest = Mathf.Min(lowest, Corners[index].y);
            }

            return BlacksiteHazardPolicy.FloodRefusesRoute(flood.CurrentCentre.y, startY, goalY, lowest);
        }

        internal static bool JudgedWhole(bool pathComplete, int corners)
        {
            // A complete path with 255 corners is judged whole; one with 256 has filled the buffer
            // and may be truncated, so it is judged partial.
            return pathComplete && corners < MaxJudgedCorners;
        }
    }
}
