/*
 * Value types that describe a planned route: BlacksiteRouteLeg is one straight segment between
 * path corners, BlacksiteRouteTransition a hop such as an elevator ride, a door or an entrance,
 * and BlacksiteRouteVerdict the outcome of one plan. Judge turns legs into a verdict, Join chains
 * two verdicts across a transition, and Better ranks two candidates; the reachability planner
 * builds and compares multi-part routes with these three. Token and PathReason render a verdict as
 * short log strings.
 */
using System;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    /// <summary>
    /// A straight segment from point A to point B, both in world coordinates.
    /// </summary>
    internal struct BlacksiteRouteLeg
    {
        internal float AX;
        internal float AY;
        internal float AZ;
        internal float BX;
        internal float BY;
        internal float BZ;

        internal BlacksiteRouteLeg(float ax, float ay, float az, float bx, float by, float bz)
        {
            AX = ax;
            AY = ay;
            AZ = az;
            BX = bx;
            BY = by;
            BZ = bz;
        }

        internal float Length
        {
            // Euclidean distance from A to B; (0,0,0) to (3,4,0) gives 5.
            get
            {
                var dx = BX - AX;
                var dy = BY - AY;
                var dz = BZ - AZ;
                return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
            }
        }
    }

    internal readonly struct BlacksiteRouteTransition
    {
        internal readonly BlacksiteRouteLegKind Kind;
        internal readonly float EntryX, EntryY, EntryZ, ExitX, ExitY, ExitZ;
        /// <summary>
        /// Added to a route's distance by Join; the planner passes the ride height for elevators
        /// and zero for doors and entrances.
        /// </summary>
        internal readonly float Metres;
        /// <summary>
        /// The object to act on at this hop, as passed by the planner: the elevator handle, the
        /// door or the entrance.
        /// </summary>
        internal readonly object Handle;

        /// <summary>
        /// The default value, used by Judge and Unsupported for a route with no transition.
        /// </summary>
        internal static readonly BlacksiteRouteTransition None;

        internal BlacksiteRouteTransition(BlacksiteRouteLegKind kind, float entryX, float entryY, float entryZ, float exitX, float exitY, float exitZ, float metres, object handle)
        {
            Kind = kind;
            EntryX = entryX;
            EntryY = entryY;
            EntryZ = entryZ;
            ExitX = exitX;
            ExitY = exitY;
            ExitZ = exitZ;
            Metres = metres;
            Handle = handle;
        }

        internal bool Exists => Kind != BlacksiteRouteLegKind.None;
    }

    /// <summary>
    /// Distance sums leg lengths and transition metres, End is where the last leg stops, EndToGoal
    /// the straight-line gap still left, Entry the first leg's start, Next the earliest transition,
    /// and Transitions how many were chained.
    /// </summary>
    internal readonly struct BlacksiteRouteVerdict
    {
        internal readonly BlacksiteRouteReach Reach;
        internal readonly bool Planned;
        internal readonly float Distance;
        internal readonly float EndX;
        internal readonly float EndY;
        internal readonly float EndZ;
        internal readonly float EndToGoal;
        internal readonly float EntryX;
        internal readonly float EntryY;
        internal readonly float EntryZ;
        internal readonly BlacksiteRouteTransition Next;
        internal readonly byte Transitions;
        internal readonly bool Rides;
        internal readonly BlacksiteRouteGap Gap;

        internal const float Unrouted = float.NaN;

        private BlacksiteRouteVerdict(BlacksiteRouteReach reach, bool planned, float distance, float endX, float endY, float endZ, float endToGoal, float entryX, float entryY, float entryZ, in BlacksiteRouteTransition next, byte transitions, bool rides, BlacksiteRouteGap gap)
        {
            Reach = reach;
            Planned = planned;
            Distance = distance;
            EndX = endX;
            EndY = endY;
            EndZ = endZ;
            EndToGoal = endToGoal;
            EntryX = entryX;
            EntryY = entryY;
            EntryZ = entryZ;
            Next = next;
            Transitions = transitions;
            Rides = rides;
            Gap = gap;
        }

        internal static BlacksiteRouteVerdict Unsupported(BlacksiteRouteGap gap)
        {
            // Not planned, zero distance and an infinite remainder, with the gap explaining why.
            return new BlacksiteRouteVerdict(BlacksiteRouteReach.Unsupported, false, 0f, 0f, 0f, 0f, float.PositiveInfinity, 0f, 0f, 0f, in BlacksiteRouteTransition.None, 0, false, gap);
        }

        internal bool Reachable => Reach == BlacksiteRouteReach.Reachable;

        /// <summary>
        /// A plan that walks 20 m and stops 5 m short reports 25; an unplanned one reports NaN.
        /// </summary>
        internal float ReportedRemaining => Planned ? Distance + EndToGoal : float.NaN;

        internal string Token
        {
            get
            {
                switch (Reach)
                {
                    case BlacksiteRouteReach.Reachable:
                        // Rides takes precedence over the first transition's kind: a reachable
                        // route through a door and then a car of 12.34 m total reads "ride:12.3m".
                        return (Rides ? "ride:" : Next.Kind == BlacksiteRouteLegKind.Entrance ? "entrance:" : Next.Kind == BlacksiteRouteLegKind.OperableDoor ? "door:" : "walk:") + Distance.ToString("0.0") + "m";
                    case BlacksiteRouteReach.PartialFrontier:
                        return "partial:" + Distance.ToString("0.0") + "m";
                    default:
                        return "unsupported:" + GapName;
                }
            }
        }

        internal string PathReason
        {
            get
            {
                switch (Reach)
                {
                    case BlacksiteRouteReach.Reachable:
                        return "path:PathComplete";
                    case BlacksiteRouteReach.PartialFrontier:
                        return "path:PathPartial";
                    default:
                        return Gap == BlacksiteRouteGap.NoPath ? "path:none" : "path:" + GapName;
                }
            }
        }

        private string GapName
        {
            get
            {
                // Any other gap, including none, is named "noPath".
                return Gap == BlacksiteRouteGap.RefusedLink
                    ? "refusedLink"
                    : Gap == BlacksiteRouteGap.Flooded
                        ? "flooded"
                        : Gap == BlacksiteRouteGap.NoTransition ? "noTransition" : "noPath";
            }
        }

        public override string ToString() => Token;

        internal static BlacksiteRouteVerdict Judge(BlacksiteRouteLeg[] legs, int count, bool complete, float goalX, float goalY, float goalZ)
        {
            // An empty leg list is unplanned rather than a zero-length route.
            if (legs == null || count <= 0)
            {
                return Unsupported(BlacksiteRouteGap.NoPath);
            }

            var length = 0f;
            for (var index = 0; index < count; index++)
            {
                length += legs[index].Length;
            }

            var first = legs[0];
            var last = legs[count - 1];
            // A complete path has nothing left; otherwise the remainder is the straight line from
            // the last corner to the goal, e.g. stopping at (0,0,0) with the goal at (3,0,4)
            // leaves 5.
            var withGoal = complete ? 0f : Metres(last.BX, last.BY, last.BZ, goalX, goalY, goalZ);

            return new BlacksiteRouteVerdict(
                complete ? BlacksiteRouteReach.Reachable : BlacksiteRouteReach.PartialFrontier,
                true,
                length,
                last.BX, last.BY, last.BZ, withGoal,
                first.AX, first.AY, first.AZ,
                in BlacksiteRouteTransition.None,
                0,
                false,
                BlacksiteRouteGap.None);
        }

        internal static BlacksiteRouteVerdict Join(in BlacksiteRouteVerdict head, in BlacksiteRouteTransition transition, in BlacksiteRouteVerdict tail)
        {
            // Reach, end, remaining distance and gap all come from the tail. Entry is taken
            // from the head's first leg.
            var reach = tail.Reach;
            // Planned only when both parts are; distance is the sum of all three, e.g. 8 m walk, 9
            // m ride and 6 m walk give 23.
            var planned = head.Planned && tail.Planned;

            var length = head.Distance + transition.Metres + tail.Distance;
            var endX = tail.EndX;
            var endY = tail.EndY;
            var endZ = tail.EndZ;
            var remaining = tail.EndToGoal;
            var entryX = head.EntryX;
            var entryY = head.EntryY;
            var entryZ = head.EntryZ;
            // Keeps the head's own transition if it had one, so Next is always the earliest hop on
            // the joined route.
            var next = head.Next.Exists ? head.Next : transition;

            // Counts this transition plus any already inside either part, and marks the route as
            // riding if any part rides.
            return new BlacksiteRouteVerdict(reach, planned, length, endX, endY, endZ, remaining, entryX, entryY, entryZ, in next, (byte)(head.Transitions + 1 + tail.Transitions), head.Rides || tail.Rides || transition.Kind == BlacksiteRouteLegKind.ElevatorCar, tail.Gap);
        }

        internal static bool Better(in BlacksiteRouteVerdict candidate, in BlacksiteRouteVerdict best)
        {
            // Differing reach levels are ranked by the lower enum value; at equal reach only
            // partial routes compare, by a strictly smaller remainder to the goal. Two reachable
            // routes never replace each other, so the first found stands whatever its distance.
            if (candidate.Reach != best.Reach)
            {
                return candidate.Reach < best.Reach;
            }

            return candidate.Reach == BlacksiteRouteReach.PartialFrontier && candidate.EndToGoal < best.EndToGoal;
        }

        private static float Metres(float ax, float ay, float az, float bx, float by, float bz)
        {
            var dx = bx - ax;
            var dy = by - ay;
            var dz = bz - az;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }
}
