/*
 * Plans and follows a squad's room-to-room route through the current generated dungeon, on the
 * host only. EnsureBuilt turns the dungeon's tiles into per-tile arrays (bounds, a representative
 * walkable point, walkability, room kind, doorway points) plus a room graph, and rebuilds
 * everything whenever the dungeon instance changes. TryPlan commits a tile route toward the
 * objective's tile or, failing that, toward an unexplored frontier, giving the graph the stricter
 * "proven" hop test first and the looser "admitted" test second. Observe is called with the lead
 * and member positions; it advances the route as the lead enters the next tile, runs room sweeps,
 * and calls TryPlan again when it finds a cause. Hop verdicts are cached per unordered tile pair
 * and shared by planning, LeadWaypoint and the diagnostics.
 */
using System.Collections.Generic;
using DunGen;
using UnityEngine;
using UnityEngine.AI;
using TelviVia.Facility.Interior;
using TelviVia.Facility.Interior.Placement;
using TelviVia.Escalations.BlacksiteRetrieval;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    internal sealed class BlacksiteSquadRoutePlanner
    {
        /// <summary>
        /// How long a refused hop verdict is reused before the NavMesh is asked again, and how long
        /// TryPlan refuses to run after finding no route at all.
        /// </summary>
        internal const float HopRetrySeconds = 10f;

        /// <summary>
        /// Once a gate that a through-gate verdict relies on stops reporting locked, the verdict is
        /// still reused for this long before the hop is retested.
        /// </summary>
        internal const float GateRecheckSeconds = 1f;

        /// <summary>
        /// TryGetHopDoorway starts its best distance here and compares squared distances against
        /// it; because 1 squared is 1, two doorway points still count as one connection at up to 1
        /// m apart.
        /// </summary>
        private const float HopDoorwayMetres = 1f;

        /// <summary>
        /// Search radius for NavMesh.SamplePosition, used both for a tile with no AI node near its
        /// centre and for each sweep corner.
        /// </summary>
        private const float RepresentativeSampleRadius = 2f;

        /// <summary>
        /// Sweep corners are pulled in from the bounds edges by this much, and BuildCorners clamps
        /// them to the centre on narrow tiles.
        /// </summary>
        internal const float CornerInsetMetres = 0.9f;

        /// <summary>
        /// The Event strings are written as the event= field of the "Route" diagnostic lines.
        /// </summary>
        private const string EventBuilt = "built";

        private const string EventPlanned = "planned";

        private const string EventAdvanced = "advanced";

        private const string EventDeadEnd = "deadEnd";

        private const string EventReplanned = "replanned";

        private const string EventGate = "gate";

        private const string EventGateOpened = "gateOpened";

        private const string EventNoRoute = "noRoute";

        /// <summary>
        /// Rate-limit window for the noRoute diagnostic, so a squad stuck without a route does not
        /// flood the log.
        /// </summary>
        private const float NoRouteReportSeconds = 10f;

        /// <summary>
        /// The Reason strings are returned through TryPlan's out parameter and logged as reason=;
        /// several also serve as the replan cause Observe hands to TryPlan.
        /// </summary>
        private const string ReasonObjectiveKnown = "objectiveKnown";

        private const string ReasonFrontier = "frontier";

        private const string ReasonLeadEntered = "leadEntered";

        private const string ReasonDegreeExhausted = "degreeExhausted";

        private const string ReasonObjectiveMoved = "objectiveMoved";

        private const string ReasonHopUnproven = "hopUnproven";

        private const string ReasonNoRoute = "noRoute";

        private const string ReasonFrontierToward = "frontierToward";

        private const string EventSweep = "sweep";

        private const string EventSwept = "swept";

        /// <summary>
        /// A sweep ends after this many seconds even when some targets were never reached.
        /// </summary>
        private const float SweepBudgetSeconds = 10f;

        /// <summary>
        /// A sweep target counts as covered once the lead or any member stands within this distance
        /// of it.
        /// </summary>
        private const float SweepCoverMetres = 1.45f;

        private readonly BlacksiteRetrievalMissionController _mission;

        /// <summary>
        /// These three delegates are created once in the constructor and reused on every planning
        /// call, rather than being formed from the method groups each time.
        /// </summary>
        private readonly System.Func<int, int, bool> _hopProven;

        private readonly System.Func<int, int, bool> _hopAdmitted;

        private readonly System.Func<int, float> _frontierWorldDistance;

        /// <summary>
        /// Point that FrontierWorldDistance measures toward; TryPlan sets it just before the
        /// PlanFrontierToward calls that read it through the delegate.
        /// </summary>
        private Vector3 _frontierObjective;

        private float _sweepDeadline;

        /// <summary>
        /// The graph and every array below are indexed by tile index in dungeon.AllTiles order, or
        /// by the order of the arrays passed to FromSynthetic.
        /// </summary>
        private BlacksiteRoomGraph _graph;

        private Dungeon _dungeon;

        private Tile[] _tiles;

        private Bounds[] _bounds;

        private Vector3[] _representative;

        private bool[] _walkable;

        private TileRoomKind[] _kind;

        private List<Vector3>[] _doorways;

        private List<Vector3>[] _corners;

        /// <summary>
        /// Last lead position seen; LeadWaypoint falls back to it when there is no usable next
        /// room.
        /// </summary>
        private Vector3 _leadPosition;

        /// <summary>
        /// Last objective passed to TryPlan; Observe replans with it, since Observe has no
        /// objective of its own.
        /// </summary>
        private Vector3? _objective;

        /// <summary>
        /// Set by Observe just before it calls TryPlan, so that TryPlan skips its
        /// keep-the-current-route check; it also becomes the logged cause.
        /// </summary>
        private string _replanCause;

        /// <summary>
        /// True after a planning attempt found nothing, so a run of failures bumps the version and
        /// logs only on the first one.
        /// </summary>
        private bool _failedPlan;

        /// <summary>
        /// True when the route leads to a frontier tile near the objective, because the objective's
        /// own tile had no route.
        /// </summary>
        private bool _frontierToward;

        /// <summary>
        /// Limits the neighbour dump in NoteNoRoute to once per build.
        /// </summary>
        private bool _noRouteHopDumped;

        private float _nextPlanAttemptAt;

        /// <summary>
        /// Goes up each time the committed route changes or is cleared; 0 means nothing has been
        /// planned since the last build.
        /// </summary>
        private int _routeVersion;

        private bool _synthetic;

        private readonly List<Vector3> _sweepTargets = new List<Vector3>();

        private int _sweepTile = -1;

        /// <summary>
        /// Cached hop verdicts keyed by HopKey, so a verdict found for a-&gt;b is also used for
        /// b-&gt;a.
        /// </summary>
        private readonly Dictionary<long, HopVerdict> _hops = new Dictionary<long, HopVerdict>();

        /// <summary>
        /// Committed route: index 0 is the lead's tile when planned, index 1 is the next room, the
        /// last entry is the destination.
        /// </summary>
        private readonly List<int> _route = new List<int>();

        private readonly HashSet<int> _deadEndLogged = new HashSet<int>();

        /// <summary>
        /// Tiles held by the lead or any member at the previous Observe; NoteExitedDeadEnds
        /// compares them with the current ones.
        /// </summary>
        private readonly HashSet<int> _occupied = new HashSet<int>();

        private readonly HashSet<int> _occupiedNow = new HashSet<int>();

        private readonly List<int> _exited = new List<int>();

        private int _currentTile = -1;

        private int _objectiveTile = -1;

        /// <summary>
        /// mission may be null, as it is for FromSynthetic; in that case HostAuthority rests only
        /// on _synthetic.
        /// </summary>
        internal BlacksiteSquadRoutePlanner(BlacksiteRetrievalMissionController mission)
        {
            _mission = mission;
            _hopProven = HopProven;
            _hopAdmitted = HopAdmitted;
            _frontierWorldDistance = FrontierWorldDistance;
        }

        /// <summary>
        /// Straight-line distance from a tile's representative point to _frontierObjective, or
        /// float.MaxValue for an out-of-range or unwalkable tile, so those tiles are never the
        /// nearest.
        /// </summary>
        private float FrontierWorldDistance(int tile)
        {
            if (!InRange(tile) || _representative is null || _walkable is null || !_walkable[tile])
            {
                return float.MaxValue;
            }

            return Vector3.Distance(_representative[tile], _frontierObjective);
        }

        /// <summary>
        /// Builds a planner from arrays supplied by the caller instead of the live dungeon: every
        /// non-null tile is walkable, corners are built lazily, and EnsureBuilt and HostAuthority
        /// always pass. Each array must hold at least graph.Count entries.
        /// </summary>
        internal static BlacksiteSquadRoutePlanner FromSynthetic(
            BlacksiteRoomGraph graph,
            Tile[] tiles,
            Bounds[] bounds,
            Vector3[] representative,
            TileRoomKind[] kinds,
            List<Vector3>[] doorways)
        {
            BlacksiteSquadRoutePlanner planner = new BlacksiteSquadRoutePlanner(null);
            int count = graph.Count;
            planner._graph = graph;
            planner._tiles = tiles;
            planner._bounds = bounds;
            planner._representative = representative;
            planner._kind = kinds;
            planner._doorways = doorways;
            planner._corners = new List<Vector3>[count];
            planner._walkable = new bool[count];
            for (int index = 0; index < count; index++)
            {
                planner._walkable[index] = tiles[index] != null;
            }

            planner._synthetic = true;
            return planner;
        }

        /// <summary>
        /// Exposes the live list rather than a copy, so its contents change whenever the planner
        /// replans or advances.
        /// </summary>
        internal IReadOnlyList<int> CommittedRoute => _route;

        internal int CurrentTile => _currentTile;

        /// <summary>
        /// -1 when the route holds fewer than two tiles, that is, when the lead already stands in
        /// the destination or there is no route.
        /// </summary>
        internal int NextRoom => _route.Count >= 2 ? _route[1] : -1;

        internal int RouteVersion => _routeVersion;

        /// <summary>
        /// Picks where the lead should walk, in this order: its own position with no route; the
        /// objective point once it stands in a committed objective's tile; the gate exit when the
        /// next hop crosses a locked gate; otherwise the next room's representative. Example: route
        /// [3,7,9] and a locked-gate verdict on 3-7 gives the gate exit rather than tile 7's point.
        /// A frontier-toward route never counts as committed, so the walker heads for rooms, not
        /// for the objective.
        /// </summary>
        internal Vector3 LeadWaypoint
        {
            get
            {
                if (_route.Count == 0)
                {
                    return _leadPosition;
                }

                bool objectiveCommitted = _objective.HasValue
                    && _objectiveTile >= 0
                    && !_frontierToward;
                if (objectiveCommitted && _currentTile == _objectiveTile)
                {
                    return _objective.Value;
                }

                int next = NextRoom;
                if (next < 0)
                {
                    // A one-tile route means the lead is already at the destination.
                    return objectiveCommitted ? _objective.Value : _leadPosition;
                }

                if (TryGetLockedGateExit(_currentTile, next, out Vector3 gateExit))
                {
                    return gateExit;
                }

                // Guards against indexing a tile that has no walkable representative point.
                if (_walkable is null || next >= _walkable.Length || !_walkable[next])
                {
                    return _leadPosition;
                }

                return _representative[next];
            }
        }

        /// <summary>
        /// Returns true when a route is committed, whether kept or new. It returns false when
        /// throttled, off the host, with no built dungeon, or when no route exists; in that last
        /// case it clears the route and waits HopRetrySeconds before the next attempt.
        /// </summary>
        internal bool TryPlan(Vector3 leadPosition, Vector3? objective, out string reason)
        {
            reason = ReasonNoRoute;
            if (Time.time < _nextPlanAttemptAt || !HostAuthority || !EnsureBuilt())
            {
                return false;
            }

            _leadPosition = leadPosition;
            _objective = objective;
            int lead = TileAt(leadPosition);
            if (lead >= 0)
            {
                _currentTile = lead;
                // While the lead's tile is being swept it is not marked explored here; FinishSweep
                // marks it once the sweep ends.
                if (_sweepTile != lead)
                {
                    _graph.MarkExplored(lead);
                }
            }

            // TileAt falls back to the nearest tile centre, so "reachable" only means the
            // objective maps to some tile, not that a path exists.
            int objectiveTile = objective.HasValue ? TileAt(objective.Value) : -1;
            bool reachable = objectiveTile >= 0;
            // Keeps the current route when no cause is forced, the route still starts at the
            // lead's tile, the objective tile is unchanged, the destination still has a purpose (a
            // known objective reached directly, or a frontier that is still unexplored), and the
            // first hop is still admitted.
            if (_replanCause is null
                && _route.Count > 0
                && _route[0] == _currentTile
                && objectiveTile == _objectiveTile
                && ((reachable && !_frontierToward) || !_graph.IsExplored(_route[_route.Count - 1]))
                && (_route.Count == 1 || HopAdmitted(_route[0], _route[1])))
            {
                reason = _frontierToward
                    ? ReasonFrontierToward
                    : (reachable ? ReasonObjectiveKnown : ReasonFrontier);
                return true;
            }

            bool firstPlan = _routeVersion == 0;
            // Example: on a later plan, an objective that moved from tile 4 to tile 6 gives
            // objectiveMoved; otherwise the cause is the one Observe forced, or frontier.
            string cause = firstPlan
                ? (reachable ? ReasonObjectiveKnown : ReasonFrontier)
                : (reachable && objectiveTile != _objectiveTile ? ReasonObjectiveMoved : (_replanCause ?? ReasonFrontier));

            _replanCause = null;
            _objectiveTile = objectiveTile;
            bool planned;
            List<int> route;
            // First pass uses only hops proven walkable; the second pass below also lets the route
            // cross a locked gate.
            if (reachable)
            {
                planned = _graph.PlanRoute(_currentTile, objectiveTile, _hopProven, out route);
            }
            else
            {
                planned = _graph.PlanFrontier(_currentTile, _hopProven, out route, out int frontierTile);
            }

            if (!planned || route is null || route.Count == 0)
            {
                if (reachable)
                {
                    planned = _graph.PlanRoute(_currentTile, objectiveTile, _hopAdmitted, out route);
                }
                else
                {
                    planned = _graph.PlanFrontier(_currentTile, _hopAdmitted, out route, out int frontierTile);
                }
            }

            _frontierToward = false;
            // The objective has a tile but neither pass reached it, so the route heads for the
            // frontier tile nearest the objective in straight-line distance, again proven hops
            // first and admitted ones second.
            if (reachable && (!planned || route is null || route.Count == 0))
            {
                NoteNoRoute(objectiveTile);
                _frontierObjective = objective.Value;
                if ((_graph.PlanFrontierToward(
                        _currentTile,
                        objectiveTile,
                        _hopProven,
                        out route,
                        out _,
                        _frontierWorldDistance) && route is not null && route.Count > 0)
                    || (_graph.PlanFrontierToward(
                        _currentTile,
                        objectiveTile,
                        _hopAdmitted,
                        out route,
                        out _,
                        _frontierWorldDistance) && route is not null && route.Count > 0))
                {
                    planned = true;
                    _frontierToward = true;
                    cause = ReasonFrontierToward;
                }
            }

            if (!planned || route is null || route.Count == 0)
            {
                if (!reachable)
                {
                    NoteNoRoute(objectiveTile);
                }

                // Example: a route [2,5] that fails is cleared, bumps the version and is logged; a
                // failure 10 s later finds _route empty and _failedPlan true, so it does neither.
                bool wasCommitted = _route.Count > 0 || !_failedPlan;
                _route.Clear();
                _failedPlan = true;
                _nextPlanAttemptAt = Time.time + HopRetrySeconds;
                reason = ReasonNoRoute;
                if (wasCommitted)
                {
                    _routeVersion++;
                    LogRoute(EventReplanned, reason, _currentTile, _currentTile, -1, true);
                }

                return false;
            }

            _failedPlan = false;
            _nextPlanAttemptAt = 0f;
            reason = cause;
            // An identical route bumps no version and logs nothing, so anything keyed on
            // RouteVersion does not restart.
            if (SameAsCommitted(route))
            {
                return true;
            }

            _route.Clear();
            _route.AddRange(route);
            _routeVersion++;
            LogRoute(firstPlan ? EventPlanned : EventReplanned, reason, _currentTile, Destination, NextRoom, true);
            return true;
        }

        private bool SameAsCommitted(List<int> planned)
        {
            if (planned.Count != _route.Count)
            {
                return false;
            }

            for (int index = 0; index < planned.Count; index++)
            {
                if (planned[index] != _route[index])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns true only when the lead entered NextRoom during this call. It also ticks any
        /// sweep and may replan, subject to the TryPlan throttle.
        /// </summary>
        internal bool Observe(Vector3 leadPosition, IReadOnlyList<Vector3> memberPositions)
        {
            if (!HostAuthority || !EnsureBuilt())
            {
                return false;
            }

            _leadPosition = leadPosition;
            bool advanced = false;
            int lead = TileAt(leadPosition);
            if (lead >= 0)
            {
                if (lead != _currentTile)
                {
                    // Leaving the tile being swept ends the sweep early with reason "left", which
                    // still marks that tile explored.
                    if (_sweepTile >= 0 && _sweepTile != lead)
                    {
                        FinishSweep("left");
                    }
                    // Reaching the unexplored end of a frontier-toward route starts a sweep of
                    // that room; any other tile entered is marked explored at once.
                    if (_frontierToward
                        && _route.Count > 0
                        && lead == _route[_route.Count - 1]
                        && !_graph.IsExplored(lead))
                    {
                        BeginSweep(lead);
                    }
                    else
                    {
                        _graph.MarkExplored(lead);
                    }
                }

                // The walked hop is recorded as proven, overwriting any refused or through-gate
                // verdict, before the route drops its first tile.
                if (lead == NextRoom)
                {
                    NoteHopWalked(_currentTile, lead);
                    _route.RemoveAt(0);
                    advanced = true;
                }

                _currentTile = lead;
            }

            if (advanced)
            {
                LogRoute(EventAdvanced, ReasonLeadEntered, _currentTile, Destination, NextRoom, true);
            }

            TickSweep(leadPosition, memberPositions);
            // Replan causes, in priority order: a dead end the squad has just left, a next hop
            // that is no longer admitted, then a route that has run out.
            string cause = NoteExitedDeadEnds(lead, memberPositions);
            if (cause is null && NextRoom >= 0 && !HopAdmitted(_currentTile, NextRoom))
            {
                cause = ReasonHopUnproven;
            }

            // "Run out" means an empty route, or only the current tile left while there is no
            // objective tile or the route leads to a frontier.
            if (cause is null && (_route.Count == 0 || (_route.Count == 1 && (_objectiveTile < 0 || _frontierToward))))
            {
                cause = ReasonFrontier;
            }

            // During a sweep a frontier replan is held back so the squad finishes the room first;
            // other causes still replan.
            if (cause == ReasonFrontier && _sweepTile >= 0)
            {
                cause = null;
            }

            if (cause is not null && Time.time >= _nextPlanAttemptAt)
            {
                _replanCause = cause;
                TryPlan(leadPosition, _objective, out _);
            }

            return advanced;
        }

        /// <summary>
        /// Sweep targets are the tile's doorway points followed by its NavMesh corners. With none
        /// at all, the tile is marked explored at once and no sweep starts.
        /// </summary>
        private void BeginSweep(int tile)
        {
            _sweepTargets.Clear();
            IReadOnlyList<Vector3> doorways = DoorwayTargets(tile);
            for (int index = 0; index < doorways.Count; index++)
            {
                _sweepTargets.Add(doorways[index]);
            }
            IReadOnlyList<Vector3> corners = CornerTargets(tile);
            for (int index = 0; index < corners.Count; index++)
            {
                _sweepTargets.Add(corners[index]);
            }
            if (_sweepTargets.Count == 0)
            {
                _graph.MarkExplored(tile);
                return;
            }
            _sweepTile = tile;
            _sweepDeadline = Time.time + SweepBudgetSeconds;
            // Only when a mission and squad director exist, which a synthetic planner lacks.
            if (_mission != null && _mission.SquadDirector != null)
            {
                _mission.SquadDirector.RequestVoice(BlacksiteVoiceEvent.Searching, null, false, true, tile + 1, 0.70f, false, false);
            }
            if (BlacksiteDiagnostics.Enabled)
            {
                BlacksiteDiagnostics.Log("Route", $"event={EventSweep}, tile={tile}, targets={_sweepTargets.Count}" + $", budget={SweepBudgetSeconds:0.00}" + $", explored={_graph.ExploredCount}/{_graph.Count}");
            }
        }

        /// <summary>
        /// Walks the targets backwards so RemoveAt does not skip the next entry. Example: a member
        /// 1.2 m from a corner covers it, since 1.2 ≤ 1.45. The sweep ends when every target is
        /// covered or the deadline passes.
        /// </summary>
        private void TickSweep(Vector3 leadPosition, IReadOnlyList<Vector3> memberPositions)
        {
            if (_sweepTile < 0)
            {
                return;
            }
            for (int index = _sweepTargets.Count - 1; index >= 0; index--)
            {
                Vector3 target = _sweepTargets[index];
                bool covered = Vector3.Distance(leadPosition, target) <= SweepCoverMetres;
                for (int member = 0; !covered && memberPositions is not null && member < memberPositions.Count; member++)
                {
                    covered = Vector3.Distance(memberPositions[member], target) <= SweepCoverMetres;
                }
                if (covered)
                {
                    _sweepTargets.RemoveAt(index);
                }
            }
            if (_sweepTargets.Count == 0)
            {
                FinishSweep("covered");
                return;
            }
            if (Time.time >= _sweepDeadline)
            {
                FinishSweep("budget");
            }
        }

        /// <summary>
        /// Does nothing when no sweep is running; otherwise it marks the tile explored and logs how
        /// many targets were never reached.
        /// </summary>
        private void FinishSweep(string reason)
        {
            int tile = _sweepTile;
            if (tile < 0)
            {
                return;
            }
            int uncovered = _sweepTargets.Count;
            _sweepTile = -1;
            _sweepTargets.Clear();
            _graph.MarkExplored(tile);
            if (BlacksiteDiagnostics.Enabled)
            {
                BlacksiteDiagnostics.Log("Route", $"event={EventSwept}, tile={tile}, reason={reason}, uncovered={uncovered}" + $", explored={_graph.ExploredCount}/{_graph.Count}");
            }
        }

        /// <summary>
        /// Returns the cached doorway list itself, or a shared empty array for an unknown tile or a
        /// tile with no doorway points.
        /// </summary>
        internal IReadOnlyList<Vector3> DoorwayTargets(int tile)
        {
            if (!EnsureBuilt() || !InRange(tile))
            {
                return NoPoints;
            }

            IReadOnlyList<Vector3> targets = _doorways[tile];
            return targets ?? NoPoints;
        }

        /// <summary>
        /// Corners are built on first request and cached per tile, so their NavMesh sampling runs
        /// once per tile per build.
        /// </summary>
        internal IReadOnlyList<Vector3> CornerTargets(int tile)
        {
            if (!EnsureBuilt() || !InRange(tile) || _tiles[tile] == null)
            {
                return NoPoints;
            }

            return _corners[tile] ?? (_corners[tile] = BuildCorners(_bounds[tile]));
        }

        internal bool IsTileExplored(int tile)
        {
            return EnsureBuilt() && _graph is not null && _graph.IsExplored(tile);
        }

        internal const float DoorwayIdentityMetres = 0.05f;

        /// <summary>
        /// Scans every other tile's doorway points for one within 5 cm of the given point and
        /// returns the lowest such tile index, or -1. This depends on both sides of a connection
        /// recording nearly the same doorway position.
        /// </summary>
        internal int TileAcrossDoorway(int tile, Vector3 doorway)
        {
            if (!EnsureBuilt() || !InRange(tile) || _doorways is null)
            {
                return -1;
            }

            float doorwayIdentitySquared = DoorwayIdentityMetres * DoorwayIdentityMetres;
            for (int other = 0; other < _doorways.Length; other++)
            {
                if (other == tile || _doorways[other] is null)
                {
                    continue;
                }

                List<Vector3> otherDoorways = _doorways[other];
                for (int index = 0; index < otherDoorways.Count; index++)
                {
                    if ((otherDoorways[index] - doorway).sqrMagnitude <= doorwayIdentitySquared)
                    {
                        return other;
                    }
                }
            }

            return -1;
        }

        internal TileRoomKind KindOf(int tile)
        {
            return EnsureBuilt() ? KindAt(tile) : TileRoomKind.Unknown;
        }

        internal int TileOf(Vector3 position)
        {
            return EnsureBuilt() ? TileAt(position) : -1;
        }

        /// <summary>
        /// Synthetic planners always act; a live one acts only when its mission reports the server
        /// role.
        /// </summary>
        private bool HostAuthority => _synthetic || (_mission != null && _mission.IsServer);

        /// <summary>
        /// Falls back to the current tile when there is no route.
        /// </summary>
        private int Destination => _route.Count > 0 ? _route[_route.Count - 1] : _currentTile;

        /// <summary>
        /// The uint cast makes negative indices fail the same bounds test.
        /// </summary>
        private bool InRange(int tile)
        {
            return _tiles is not null && (uint)tile < (uint)_tiles.Length;
        }

        private TileRoomKind KindAt(int tile)
        {
            return InRange(tile) ? _kind[tile] : TileRoomKind.Unknown;
        }

        /// <summary>
        /// Rebuilds only when the generator's current dungeon is a different instance from the one
        /// last built. An empty or missing dungeon returns false and leaves the previous state
        /// untouched.
        /// </summary>
        private bool EnsureBuilt()
        {
            if (_synthetic)
            {
                return true;
            }

            Dungeon dungeon = RoundManager.Instance != null
                && RoundManager.Instance.dungeonGenerator != null
                && RoundManager.Instance.dungeonGenerator.Generator is not null
                ? RoundManager.Instance.dungeonGenerator.Generator.CurrentDungeon
                : null;
            if (dungeon == null || dungeon.AllTiles is null || dungeon.AllTiles.Count == 0)
            {
                return false;
            }

            if (_graph is not null && ReferenceEquals(_dungeon, dungeon))
            {
                return true;
            }

            Build(dungeon);
            return _graph is not null;
        }

        /// <summary>
        /// Works in three passes: tile data and kinds, then representative points from the inside
        /// AI nodes or the NavMesh, then doorway points and graph edges. Afterwards it resets all
        /// route, hop and sweep state.
        /// </summary>
        private void Build(Dungeon dungeon)
        {
            System.Collections.ObjectModel.ReadOnlyCollection<Tile> tiles = dungeon.AllTiles;
            int count = tiles.Count;
            _tiles = new Tile[count];
            _bounds = new Bounds[count];
            _representative = new Vector3[count];
            _walkable = new bool[count];
            _kind = new TileRoomKind[count];
            _doorways = new List<Vector3>[count];
            _corners = new List<Vector3>[count];

            Dictionary<Tile, int> tileIndex = new Dictionary<Tile, int>(count);
            for (int index = 0; index < count; index++)
            {
                Tile tile = tiles[index];
                _kind[index] = TileRoomKind.Unknown;
                if (tile == null)
                {
                    continue;
                }

                _tiles[index] = tile;
                _bounds[index] = tile.Bounds;
                _kind[index] = TileRoomClassifierRuntime.Classify(tile, true).Kind;
                // If a tile appears more than once, the first index wins in the lookup, so edges
                // always point to that index.
                if (!tileIndex.ContainsKey(tile))
                {
                    tileIndex[tile] = index;
                }
            }

            // Each AI node goes to the first tile whose bounds contain it; a node outside every
            // tile's bounds goes to the nearest tile centre and is counted as unbinned.
            List<Vector3>[] inTile = new List<Vector3>[count];
            int nodeNumbering = 0;
            int unbinned = 0;
            GameObject[] nodes = RoundManager.Instance != null ? RoundManager.Instance.insideAINodes : null;
            if (nodes != null)
            {
                for (int index = 0; index < nodes.Length; index++)
                {
                    GameObject node = nodes[index];
                    if (node == null)
                    {
                        continue;
                    }

                    nodeNumbering++;
                    Vector3 position = node.transform.position;
                    int container = ContainingTile(position);
                    if (container < 0)
                    {
                        unbinned++;
                        container = NearestCentreTile(position);
                    }

                    if (container >= 0)
                    {
                        (inTile[container] ??= new List<Vector3>(4)).Add(position);
                    }
                }
            }

            // A tile's representative point is its AI node nearest the bounds centre, which marks
            // the tile walkable; failing that, a NavMesh point within 2 m of the centre. A tile
            // with neither stays unwalkable, keeps its centre and gets no edges.
            for (int index = 0; index < count; index++)
            {
                if (_tiles[index] == null)
                {
                    continue;
                }

                Vector3 centre = _bounds[index].center;
                _representative[index] = centre;
                List<Vector3> candidates = inTile[index];
                float best = float.PositiveInfinity;
                for (int c = 0; candidates != null && c < candidates.Count; c++)
                {
                    Vector3 delta = candidates[c] - centre;
                    float distance = delta.sqrMagnitude;
                    if (distance >= best)
                    {
                        continue;
                    }

                    best = distance;
                    _representative[index] = candidates[c];
                    _walkable[index] = true;
                }

                if (!_walkable[index] && NavMesh.SamplePosition(centre, out NavMeshHit hit, RepresentativeSampleRadius, NavMesh.AllAreas))
                {
                    _representative[index] = hit.position;
                    _walkable[index] = true;
                }
            }

            BlacksiteRoomGraph graph = new BlacksiteRoomGraph(count);
            int edges = 0;
            for (int index = 0; index < count; index++)
            {
                Tile tile = _tiles[index];
                if (tile == null || tile.UsedDoorways is null)
                {
                    continue;
                }

                for (int doorwayIndex = 0; doorwayIndex < tile.UsedDoorways.Count; doorwayIndex++)
                {
                    Doorway doorway = tile.UsedDoorways[doorwayIndex];
                    Doorway other = doorway != null ? doorway.ConnectedDoorway : null;
                    // Skips open doorways, connections to tiles missing from the lookup, and
                    // doorways that lead back into the same tile.
                    if (other == null || other.Tile == null || !tileIndex.TryGetValue(other.Tile, out int otherIndex) || otherIndex == index)
                    {
                        continue;
                    }

                    // A usable connection is where the two tiles are physically joined (DunGen
                    // overlaps them by a fraction of a metre), not the midpoint of the two pivots,
                    // which is commonly empty space at the far end of the corridor.
                    (_doorways[index] ??= new List<Vector3>(4)).Add(doorway.transform.position);
                    // Doorway points are kept even between unwalkable tiles; only the graph edge
                    // needs both sides walkable.
                    if (_walkable[index] && _walkable[otherIndex])
                    {
                        // edges counts only AddEdge calls that changed this tile's degree.
                        int degree = graph.Degree(index);
                        graph.AddEdge(index, otherIndex);
                        if (graph.Degree(index) != degree)
                        {
                            edges++;
                        }
                    }
                }
            }

            _graph = graph;
            _dungeon = dungeon;
            _hops.Clear();
            _route.Clear();
            _deadEndLogged.Clear();
            _occupied.Clear();
            _currentTile = -1;
            _objectiveTile = -1;
            _routeVersion = 0;
            _replanCause = null;
            _failedPlan = false;
            _nextPlanAttemptAt = 0f;
            _frontierToward = false;
            _noRouteHopDumped = false;
            _sweepTile = -1;
            _sweepTargets.Clear();
            _sweepDeadline = 0f;
            if (BlacksiteDiagnostics.Enabled)
            {
                BlacksiteDiagnostics.Log("Route", $"event={EventBuilt}, tiles={count}, edges={edges}, nodes={nodeNumbering}, unbinned={unbinned}");
            }
        }

        /// <summary>
        /// Builds up to four floor-level points inset from the bounds corners. Example: on a tile
        /// 1.5 m wide with min.x 0, xMin = min(0.9, 0.75) = 0.75 and xMax = max(0.6, 0.75) = 0.75,
        /// so both collapse onto the centre line. Points with no NavMesh within 2 m are dropped.
        /// </summary>
        private List<Vector3> BuildCorners(Bounds bounds)
        {
            List<Vector3> corners = new List<Vector3>(4);
            float y = bounds.min.y;
            float xMin = Mathf.Min(bounds.min.x + CornerInsetMetres, bounds.center.x);
            float xMax = Mathf.Max(bounds.max.x - CornerInsetMetres, bounds.center.x);
            float zMin = Mathf.Min(bounds.min.z + CornerInsetMetres, bounds.center.z);
            float zMax = Mathf.Max(bounds.max.z - CornerInsetMetres, bounds.center.z);
            AddCorner(corners, new Vector3(xMin, y, zMin));
            AddCorner(corners, new Vector3(xMax, y, zMin));
            AddCorner(corners, new Vector3(xMin, y, zMax));
            AddCorner(corners, new Vector3(xMax, y, zMax));
            return corners;
        }

        private void AddCorner(List<Vector3> corners, Vector3 point)
        {
            if (NavMesh.SamplePosition(point, out NavMeshHit hit, RepresentativeSampleRadius, NavMesh.AllAreas))
            {
                corners.Add(hit.position);
            }
        }

        /// <summary>
        /// Where bounds overlap, the lower tile index wins.
        /// </summary>
        private int ContainingTile(Vector3 position)
        {
            for (int index = 0; index < _tiles.Length; index++)
            {
                if (_tiles[index] != null && _bounds[index].Contains(position))
                {
                    return index;
                }
            }

            return -1;
        }

        private int NearestCentreTile(Vector3 position)
        {
            int nearest = -1;
            float best = float.PositiveInfinity;
            for (int index = 0; index < _tiles.Length; index++)
            {
                if (_tiles[index] == null)
                {
                    continue;
                }

                float distance = (_bounds[index].center - position).sqrMagnitude;
                if (distance < best)
                {
                    best = distance;
                    nearest = index;
                }
            }

            return nearest;
        }

        /// <summary>
        /// Returns -1 only when there is no non-null tile at all.
        /// </summary>
        private int TileAt(Vector3 position)
        {
            int tile = ContainingTile(position);
            return tile >= 0 ? tile : NearestCentreTile(position);
        }

        private bool HopProven(int a, int b)
        {
            return TryGetHop(a, b, out HopVerdict verdict) && verdict.Proven;
        }

        /// <summary>
        /// Admitted also accepts a hop whose only way through is a locked gate.
        /// </summary>
        private bool HopAdmitted(int a, int b)
        {
            return TryGetHop(a, b, out HopVerdict verdict) && (verdict.Proven || verdict.Through);
        }

        /// <summary>
        /// Returns whether a verdict exists for a walkable pair, computing and caching one when
        /// needed. Proven verdicts are kept until a rebuild; refused ones are kept until RetryAt. A
        /// through-gate verdict is kept while its gate stays locked; the first reuse after it
        /// unlocks sets a recheck GateRecheckSeconds out, and the recheck recomputes the hop.
        /// </summary>
        private bool TryGetHop(int a, int b, out HopVerdict verdict)
        {
            verdict = default;
            if (!InRange(a) || !InRange(b) || !_walkable[a] || !_walkable[b])
            {
                return false;
            }

            // A tile to itself is trivially proven and is never cached.
            if (a == b)
            {
                verdict = new HopVerdict(true, 0f);
                return true;
            }

            long key = HopKey(a, b);
            bool newlyLocked = false;
            bool haveVerdict = _hops.TryGetValue(key, out verdict);
            if (haveVerdict)
            {
                if (verdict.Proven)
                {
                    return true;
                }

                if (!verdict.Through)
                {
                    if (Time.time < verdict.RetryAt)
                    {
                        return true;
                    }
                }
                else
                {
                    if (verdict.Gate != null && verdict.Gate.isLocked)
                    {
                        return true;
                    }

                    if (float.IsPositiveInfinity(verdict.RetryAt))
                    {
                        verdict = verdict.RecheckAt(Time.time + GateRecheckSeconds);
                        _hops[key] = verdict;
                        return true;
                    }

                    if (Time.time < verdict.RetryAt)
                    {
                        return true;
                    }

                    // The recheck is due, so the hop is recomputed; the flag lets a now-proven
                    // result be logged as gateOpened.
                    newlyLocked = true;
                }
            }

            InteriorAnchorService.RecordNavMeshPathCalculation();
            BlacksiteTraveller traveller = BlacksiteTraveller.Soldier(false);
            Vector3 from = _representative[a];
            Vector3 to = _representative[b];

            // An adjacency proven by the map is not a pass. Locked doors are drawn into the carved
            // doorway gaps, which merges the blocker with its frame on the baked surface, and the
            // supported NavMeshPath carries no areas or mask, so where the closed leaf falls decides
            // whether a walker is routed around it or left walking into it for its whole budget.
            // Prove the hop against the baked surface the way a walker does, and treat an unusable
            // verdict as a refused hop rather than a proven one. The doorway point is the shared
            // surface the route may pass through, which keeps one representative buried under a
            // dressing crate from refusing a hop two centimetres away on either side.
            BlacksiteRouteVerdict verdict2;
            // Routes through the shared doorway point when the two tiles have doorway points
            // within 1 m of each other.
            if (TryGetHopDoorway(a, b, out Vector3 doorway))
            {
                verdict2 = BlacksiteReachability.RouteThroughGate(traveller, from, to, doorway);
            }
            else
            {
                verdict2 = BlacksiteReachability.Route(traveller, from, to, null);
            }

            // Unreachable: the hop stays refused for HopRetrySeconds.
            if (!verdict2.Reachable)
            {
                verdict = new HopVerdict(false, Time.time + HopRetrySeconds);
            }
            else if (verdict2.Next.Kind != BlacksiteRouteLegKind.OperableDoor
                     || verdict2.Next.Handle is not DoorLock gate
                     || !gate.isLocked)
            {
                // Reachable, and the next leg is not a locked operable door: proven.
                verdict = new HopVerdict(true, 0f);
                if (newlyLocked && BlacksiteDiagnostics.Enabled)
                {
                    BlacksiteDiagnostics.Log("Route", $"event={EventGateOpened}, hop={a}->{b}");
                }
            }
            else
            {
                // The next leg is a locked door: the verdict crosses the gate, with tile b as the
                // exit side and an infinite RetryAt until the gate is seen unlocked.
                DoorLock closed = (DoorLock)verdict2.Next.Handle;
                verdict = HopVerdict.ThroughGate(closed, new Vector3(verdict2.Next.EntryX, verdict2.Next.EntryY, verdict2.Next.EntryZ), new Vector3(verdict2.Next.ExitX, verdict2.Next.ExitY, verdict2.Next.ExitZ), b, float.PositiveInfinity);
                LogGate(a, b, verdict);
            }

            _hops[key] = verdict;
            return true;
        }

        /// <summary>
        /// Finds the closest pair of doorway points between the two tiles and returns their
        /// midpoint. Example: points 0.04 m apart (squared 0.0016 &lt; 1) give their midpoint;
        /// pairs 1 m or more apart give false.
        /// </summary>
        private bool TryGetHopDoorway(int a, int b, out Vector3 doorway)
        {
            doorway = default;
            List<Vector3> fromDoorways = _doorways is not null && a < _doorways.Length ? _doorways[a] : null;
            List<Vector3> toDoorways = _doorways is not null && b < _doorways.Length ? _doorways[b] : null;
            if (fromDoorways is null || toDoorways is null)
            {
                return false;
            }

            float bestDistance = HopDoorwayMetres;
            bool found = false;
            for (int fromIndex = 0; fromIndex < fromDoorways.Count; fromIndex++)
            {
                for (int toIndex = 0; toIndex < toDoorways.Count; toIndex++)
                {
                    float distance = (fromDoorways[fromIndex] - toDoorways[toIndex]).sqrMagnitude;
                    if (distance >= bestDistance)
                    {
                        continue;
                    }

                    bestDistance = distance;
                    doorway = (fromDoorways[fromIndex] + toDoorways[toIndex]) * 0.5f;
                    found = true;
                }
            }

            return found;
        }

        /// <summary>
        /// ExitInto picks the side by direction. Example: a verdict computed for 3-&gt;7 has exit
        /// tile 7, so the hop 7-&gt;3 gets the gate's entry point, which lies on tile 3's side.
        /// </summary>
        private bool TryGetLockedGateExit(int from, int to, out Vector3 exit)
        {
            exit = default;
            if (from == to
                || !InRange(from)
                || !InRange(to)
                || !_hops.TryGetValue(HopKey(from, to), out HopVerdict verdict)
                || !verdict.Through
                || verdict.Gate == null
                || !verdict.Gate.isLocked)
            {
                return false;
            }

            exit = verdict.ExitInto(to);
            return true;
        }

        /// <summary>
        /// Writes one gate line with the door's name, position, exit point and locked state; a
        /// missing door is written as "none".
        /// </summary>
        private static void LogGate(int a, int b, in HopVerdict verdict)
        {
            if (!BlacksiteDiagnostics.Enabled)
            {
                return;
            }

            DoorLock gate = verdict.Gate;
            bool has = gate != null;
            BlacksiteDiagnostics.Log("Route", $"event={EventGate}, hop={a}->{b}, door={(has ? gate.name : "none")}" + $", at={(has ? BlacksiteDiagnosticFormat.V(gate.transform.position) : "none")}" + $", exit={BlacksiteDiagnosticFormat.V(verdict.GateExit)}, locked={has && gate.isLocked}");
        }

        /// <summary>
        /// Collects tiles held last call but not now. Each exited dead end is logged once per build
        /// and makes the result the frontier cause; sorting keeps the log order stable.
        /// </summary>
        private string NoteExitedDeadEnds(int lead, IReadOnlyList<Vector3> memberPositions)
        {
            _occupiedNow.Clear();
            if (lead >= 0)
            {
                _occupiedNow.Add(lead);
            }
            for (int index = 0; memberPositions is not null && index < memberPositions.Count; index++)
            {
                int tile = TileAt(memberPositions[index]);
                if (tile >= 0)
                {
                    _occupiedNow.Add(tile);
                }
            }

            _exited.Clear();
            foreach (int tile in _occupied)
            {
                if (!_occupiedNow.Contains(tile))
                {
                    _exited.Add(tile);
                }
            }

            _occupied.Clear();
            foreach (int tile in _occupiedNow)
            {
                _occupied.Add(tile);
            }

            string cause = null;
            _exited.Sort();
            for (int index = 0; index < _exited.Count; index++)
            {
                int tile = _exited[index];
                if (_graph.IsDeadEnd(tile) && _deadEndLogged.Add(tile))
                {
                    LogRoute(EventDeadEnd, ReasonDegreeExhausted, tile, tile, -1, false, tile);
                    cause = ReasonFrontier;
                }
            }

            return cause;
        }

        /// <summary>
        /// The smaller index goes in the high 32 bits, and the uint cast stops sign extension.
        /// Example: HopKey(7,3) == HopKey(3,7) == (3L &lt;&lt; 32) | 7.
        /// </summary>
        private static long HopKey(int a, int b)
        {
            return a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
        }

        private void NoteHopWalked(int a, int b)
        {
            if (!InRange(a) || !InRange(b) || a == b)
            {
                return;
            }

            _hops[HopKey(a, b)] = new HopVerdict(true, 0f);
        }

        /// <summary>
        /// Diagnostics only. The first call after a build reports the first neighbour of the lead's
        /// tile whose hop is not admitted; calling HopAdmitted here may compute and cache verdicts
        /// just as planning does.
        /// </summary>
        private void NoteNoRoute(int objectiveTile)
        {
            if (!BlacksiteDiagnostics.Enabled)
            {
                return;
            }

            string refusedHop = "none";
            if (!_noRouteHopDumped && InRange(_currentTile))
            {
                _noRouteHopDumped = true;
                IReadOnlyList<int> neighbours = _graph.Neighbours(_currentTile);
                for (int index = 0; index < neighbours.Count; index++)
                {
                    int neighbour = neighbours[index];
                    // Report the relation's definition, not the undirected adjacency graph: a hop
                    // out of the lead's tile tested against the goal's representative rather than
                    // the shared doorway can still prove, and showing that one read as the refusal.
                    if (!HopAdmitted(_currentTile, neighbour))
                    {
                        refusedHop = $"{_currentTile}->{neighbour} from={BlacksiteDiagnosticFormat.V(_representative[_currentTile])}"
                            + $" to={(InRange(neighbour) ? BlacksiteDiagnosticFormat.V(_representative[neighbour]) : "none")}"
                            + $" walkable={InRange(neighbour) && _walkable[neighbour]}";
                        break;
                    }
                }

                if (refusedHop == "none")
                {
                    refusedHop = neighbours.Count == 0
                        ? "none: the lead's tile has no edges"
                        : "none: every hop out of the lead's tile proves";
                }
            }

            if (BlacksiteDiagnostics.AllowRateLimited("route.noRoute", NoRouteReportSeconds) && BlacksiteDiagnostics.AllowLine())
            {
                BlacksiteDiagnostics.Log("Route", $"event={EventNoRoute}, tile={(objectiveTile >= 0 ? objectiveTile.ToString() : "none")}" + $", point={(InRange(objectiveTile) ? BlacksiteDiagnosticFormat.V(_representative[objectiveTile]) : "none")}" + $", walkable={InRange(objectiveTile) && _walkable[objectiveTile]}" + $", from={(_currentTile >= 0 ? _currentTile.ToString() : "none")}" + $", refusedHop={refusedHop}" + $", explored={_graph.ExploredCount}/{_graph.Count}");
            }
        }

        /// <summary>
        /// With singleTile set, only that tile is logged in place of the route. The kind shown
        /// belongs to next, or to from when next is -1.
        /// </summary>
        private void LogRoute(string logEvent, string reason, int from, int to, int next, bool leadKnown, int singleTile = -1)
        {
            if (!BlacksiteDiagnostics.Enabled)
            {
                return;
            }

            System.Text.StringBuilder path = new System.Text.StringBuilder(160);
            path.Append("event=").Append(logEvent).Append(", tiles=[");
            if (singleTile >= 0)
            {
                path.Append(singleTile);
            }
            else
            {
                for (int index = 0; index < _route.Count; index++)
                {
                    if (index > 0)
                    {
                        path.Append(',');
                    }

                    path.Append(_route[index]);
                }
            }

            path.Append("], reason=").Append(reason)
                .Append(", from=").Append(from >= 0 ? from.ToString() : "none")
                .Append(", to=").Append(to >= 0 ? to.ToString() : "none")
                .Append(", next=").Append(next >= 0 ? next.ToString() : "none")
                .Append(", lead=").Append(leadKnown ? BlacksiteDiagnosticFormat.V(_leadPosition) : "none")
                .Append(", kind=").Append(KindAt(next >= 0 ? next : from).ToString())
                .Append(", explored=").Append(_graph.ExploredCount).Append('/').Append(_graph.Count);
            BlacksiteDiagnostics.Log("Route", path.ToString());
        }

        /// <summary>
        /// Shared empty result, so the point queries never return null.
        /// </summary>
        private static readonly Vector3[] NoPoints = System.Array.Empty<Vector3>();

        /// <summary>
        /// Immutable hop verdict with three shapes: proven (RetryAt 0), refused until RetryAt, or
        /// through a gate with its entry point, exit point and exit tile.
        /// </summary>
        private readonly struct HopVerdict
        {
            internal HopVerdict(bool proven, float retryAt) : this(proven, retryAt, false, null, default, default, -1)
            {
            }

            private HopVerdict(bool proven, float retryAt, bool through, DoorLock gate, Vector3 gateEntry, Vector3 gateExit, int exitTile)
            {
                Proven = proven;
                RetryAt = retryAt;
                Through = through;
                Gate = gate;
                GateEntry = gateEntry;
                GateExit = gateExit;
                ExitTile = exitTile;
            }

            internal static HopVerdict ThroughGate(DoorLock gate, Vector3 entry, Vector3 exit, int exitTile, float retryAt)
            {
                return new HopVerdict(false, retryAt, true, gate, entry, exit, exitTile);
            }

            internal bool Proven { get; }

            internal float RetryAt { get; }

            internal bool Through { get; }

            internal DoorLock Gate { get; }

            internal Vector3 GateEntry { get; }

            internal Vector3 GateExit { get; }

            internal int ExitTile { get; }

            /// <summary>
            /// Returns the exit point when heading into the exit tile, and the entry point for the
            /// opposite direction.
            /// </summary>
            internal Vector3 ExitInto(int tile)
            {
                return tile == ExitTile ? GateExit : GateEntry;
            }

            /// <summary>
            /// Copies the verdict with only RetryAt changed.
            /// </summary>
            internal HopVerdict RecheckAt(float retryAt)
            {
                return new HopVerdict(Proven, retryAt, Through, Gate, GateEntry, GateExit, ExitTile);
            }
        }

    }
}
