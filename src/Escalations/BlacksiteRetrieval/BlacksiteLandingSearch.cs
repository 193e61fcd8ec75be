/*
 * Searches, a few milliseconds at a time, for a pose where a ship can land near a resolved outside
 * entrance, plus a walkable route from it, and produces a BlacksiteLandingPlan and a sealed
 * candidate that can be re-verified later. The caller calls Advance repeatedly until Complete, and
 * may call ConcludeAtBound to stop early. Step runs one unit of work, chosen from shared phase
 * fields (_gathering, _sortPending, _route, _accessPhase, _hover, _hoverStage). The ground phase
 * gathers and sorts floor points, then tries 72 headings per site through placement, corridor,
 * boarding, route, egress, ladder and deck checks. When sites run out or ground work exceeds its
 * share, the hover phase flood-fills the outside navmesh and tries rappel poses above each foot;
 * the probe constructor instead re-proves one cached site and pose.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Debug = UnityEngine.Debug;
using TelviVia.Escalations._Shared;
using UnityEngine.AI;
using Object = UnityEngine.Object;

namespace TelviVia.Escalations.BlacksiteRetrieval;

/// <summary>
/// Each instance is used once: after Complete is set, Advance returns immediately and the results
/// stay readable from the properties.
/// </summary>
internal sealed class BlacksiteLandingSearch
{
    internal const int LandingPolicyVersion = 1;
    private readonly Vector3 _main;
    private readonly Vector3 _ship;
    private readonly BlacksiteEntranceApproach _entrance;
    private readonly string _entranceRefusal;
    private readonly int _mask;
    private readonly int _members;
    private readonly float _footToDeck;
    /// <summary>
    /// Consumed lazily, one seed per Gather step, and disposed when gathering ends.
    /// </summary>
    private readonly IEnumerator<Vector3> _seeds;
    private readonly List<Vector3> _candidates = new();
    /// <summary>
    /// Accepted candidate floor points bucketed on a 3 m horizontal grid, so AddFloor only scans
    /// nearby buckets when rejecting near-duplicates.
    /// </summary>
    private readonly Dictionary<(int, int), List<Vector3>> _cells = new();
    /// <summary>
    /// Refusal counts keyed by the reason text with its position and detail suffix stripped. The
    /// map is cleared on the switch to hover, so hover failures are ranked separately.
    /// </summary>
    private readonly Dictionary<string, int> _reasons = new();
    private bool _gathering = true;
    /// <summary>
    /// Depth of the deepest refusal recorded so far; starting at -1 makes the first refusal always
    /// set a near miss.
    /// </summary>
    private int _nearDepth = -1;
    /// <summary>
    /// Breadth-first flood over the outside navmesh; _visited holds the 2 m by 2 m by 2.5 m cells
    /// already queued, so no cell is enqueued twice.
    /// </summary>
    private readonly Queue<Vector3> _frontier = new();
    private readonly HashSet<(int, int, int)> _visited = new();
    private const double CalibrationSeconds = 12;
    /// <summary>
    /// Divides the work count (support rays plus hull queries) into nominal seconds; the ground
    /// phase gives up once that figure passes GroundShareSeconds.
    /// </summary>
    internal const double GroundWorkPerSecond = 79_331.16666666667;
    internal const float GroundShareSeconds = 6;
    internal const string GroundShareReason = "ground search used its 6s work share; trying hover";
    /// <summary>
    /// After this many support failures in a row on one site, the rest of its headings are skipped.
    /// </summary>
    internal const int ConsecutiveSupportFailuresToAbandon = 8;
    /// <summary>
    /// Yaw steps per pose height; 18 steps of 20 degrees cover a full turn.
    /// </summary>
    private const int PoseYaws = 18;
    private readonly bool _allowHover;
    private bool _hover;
    /// <summary>
    /// Stays -1 during the ground phase; the switch to hover stores Work here, which freezes
    /// WorkSeconds at the ground figure.
    /// </summary>
    private long _groundWork = -1;
    private bool _groundShareExpired;
    private string _groundSummary;
    private bool _yieldFrame;
    /// <summary>
    /// Progress after a ground route completes: 0 means the route just finished and a frame is
    /// yielded, 1 means egress slots are next, 2 means ladder variants are being tried, and 3 or
    /// more means the deck is being proved.
    /// </summary>
    private byte _accessPhase;
    private int _ladderVariant;
    private string _ladderRefusal;
    private bool _bankPending, _boardingPending;
    private float _provenAltitude;
    private Quaternion _bankedRotation;
    private int _candidate, _heading;
    private int _approachesPassed;
    private int _supportFailures, _abandonedCandidates;
    private BlacksiteLandingSearch.StepKind _hoverStage = StepKind.Frontier;
    private Vector3 _foot;
    private Quaternion _facing;
    /// <summary>
    /// Defaults to all 4 heights times 18 yaws, which is 72 poses per foot; the probe constructor
    /// narrows the range to a single pose.
    /// </summary>
    private int _pose, _poseEnd = PoseHeights.Length * PoseYaws;
    private int _footPoses, _feet, _posesTried;
    private bool _hasPose, _corridorClear;
    private Vector3 _poseOrigin;
    private Quaternion _poseRotation;
    private BlacksiteLandingAccess _poseAccess;
    /// <summary>
    /// The first hover plan whose route passed but whose corridor was obstructed. Once it is set,
    /// HoverPose keeps no further obstructed poses, and it is accepted only when the frontier
    /// drains or the bound is hit.
    /// </summary>
    private (Vector3, Quaternion, BlacksiteLandingAccess, Vector3, Vector3[], string, BlacksiteLandingApproach)? _lastResort;
    private int _lastResortFoot;
    private readonly BlacksiteLandingCacheEntry _probe;
    /// <summary>
    /// The foot as it was dequeued, before TryFloorNav snaps _foot; sealed hover candidates record
    /// this value as their Site.
    /// </summary>
    private Vector3 _floodFoot;
    /// <summary>
    /// Index of the pose now being routed, encoded as height index times PoseYaws plus yaw index.
    /// </summary>
    private int _routedPose;
    private int _keptPose;
    private int _poseStart;
    private BlacksiteLandingCandidate _lastResortCandidate;
    private bool _banked;
    private Vector3[] _egress;
    private Vector3 _origin;
    private Vector3 _exit;
    private Quaternion _rotation;
    private BlacksiteLandingAccess _access;
    private readonly (Bounds, string)[] _carvers;
    private BlacksiteLandingApproach _route;
    private string _detail;
    private string _nearMiss;

    /// <summary>
    /// Complete is set on acceptance, on staleness, when the entrance is refused, or when no site
    /// or foot remains; Found is true only after Accept and is cleared again by Stale.
    /// </summary>
    internal bool Complete { get; private set; }
    internal bool Found { get; private set; }
    internal string Detail { get; private set; }
    internal float RouteMetres { get; private set; }
    /// <summary>
    /// Stays NaN for hover plans; a ground acceptance stores the deck proof's rearward separation
    /// here.
    /// </summary>
    internal float LipNavGap { get; private set; } = float.NaN;
    internal BlacksiteLandingPlan Plan { get; private set; }
    internal int CandidateCount => _candidates.Count;
    internal string Progress => !_hover ? $"ground: {(_gathering ? "gathering sites" : $"site={_candidate + 1}/{CandidateCount}, heading={_heading + 1}/{72}, routeActive={_route != null}")}" : $"hover: feet={_feet}, frontier={_frontier.Count}, poses={_posesTried}, routeActive={_route != null}";
    internal int Rejections { get; private set; }
    internal int Slices { get; private set; }
    internal double MaxSliceMilliseconds { get; private set; }
    internal double MaxStepMilliseconds { get; private set; }
    internal StepKind LongestStep { get; private set; }
    internal int SupportRays { get; private set; }
    internal int HullQueries { get; private set; }
    internal int MaximumPoses { get; private set; }
    internal int Approaches => _approachesPassed;
    internal bool GroundShareExpired => _groundShareExpired;
    /// <summary>
    /// Reads NaN until the hover switch has stored the ground work figure.
    /// </summary>
    internal float GroundWorkSeconds => _groundWork >= 0 ? (float)(_groundWork / GroundWorkPerSecond) : float.NaN;
    internal int GroundSitesLeft { get; private set; }
    /// <summary>
    /// One cost per StepKind, in milliseconds. Measure keeps the larger of the new cost and 80% of
    /// the old one, so a slow step dominates and then fades: 5 ms followed by 1 ms leaves max(1, 4)
    /// = 4.
    /// </summary>
    private readonly double[] _stepCost = new double[15];
    internal enum StepKind : byte
    {
        None,
        Gather,
        Sort,
        RoutePath,
        RouteSample,
        Egress,
        Ladder,
        Deck,
        Placement,
        PlacementBank,
        Boarding,
        Frontier,
        Foot,
        StepOff,
        Pose
    }
    /// <summary>
    /// Listed in StepKind order, because Measure indexes this array with (int)_stepKind.
    /// </summary>
    private static readonly string[] StepTimingNames =
    {
        "Blacksite.Landing.Step.None",
        "Blacksite.Landing.Step.Gather",
        "Blacksite.Landing.Step.Sort",
        "Blacksite.Landing.Step.RoutePath",
        "Blacksite.Landing.Step.RouteSample",
        "Blacksite.Landing.Step.Egress",
        "Blacksite.Landing.Step.Ladder",
        "Blacksite.Landing.Step.Deck",
        "Blacksite.Landing.Step.Placement",
        "Blacksite.Landing.Step.PlacementBank",
        "Blacksite.Landing.Step.Boarding",
        "Blacksite.Landing.Step.Frontier",
        "Blacksite.Landing.Step.Foot",
        "Blacksite.Landing.Step.StepOff",
        "Blacksite.Landing.Step.Pose"
    };
    /// <summary>
    /// Height of the cable top above the foot; a pose index divided by PoseYaws selects one of
    /// these four values.
    /// </summary>
    private static readonly float[] PoseHeights = { 6f, 10f, 14f, 18f };
    /// <summary>
    /// Proof lists stored on sealed candidates, naming the checks each mode passed. The banked
    /// variant differs only in its support entry.
    /// </summary>
    private static readonly string[] GroundProofs =
        { "nest", "corner", "cabin", "support", "carver", "corridor", "boarding", "route", "egress", "ladder", "deck" };
    private static readonly string[] GroundBankedProofs =
        { "nest", "corner", "cabin", "support-banked", "carver", "corridor", "boarding", "route", "egress", "ladder", "deck" };
    private static readonly string[] HoverClearProofs =
        { "foot", "step-off", "pose", "corridor", "route", "egress" };
    private static readonly string[] HoverObstructedProofs =
        { "foot", "step-off", "pose", "corridor-obstructed", "route", "egress" };
    /// <summary>
    /// Each node yields itself, four points 6 m away along the axes, and four diagonal points 3 m
    /// out on each axis.
    /// </summary>
    private static readonly Vector3[] NodeOffsets =
    {
        Vector3.zero, Vector3.right * 6f, Vector3.left * 6f, Vector3.forward * 6f, Vector3.back * 6f,
        new Vector3(3f, 0f, 3f), new Vector3(-3f, 0f, 3f), new Vector3(3f, 0f, -3f), new Vector3(-3f, 0f, -3f)
    };
    private delegate bool NestProbeDelegate(Vector3 origin, out string reason);
    /// <summary>
    /// Bound once by reflection. When the hazard type or its method is absent or does not match the
    /// signature, this stays null and NestBlocksLanding reports nothing blocked.
    /// </summary>
    private static readonly NestProbeDelegate NestProbe = BindNestProbe();
    internal BlacksiteLandingSearch(BlacksiteEntranceApproach entrance, Vector3 ship,
        Vector3[] nodes, int mask, float footToDeck, int members, bool allowHover = true)
    {
        _entrance = entrance;
        _main = entrance.Entrance;
        _ship = ship;
        _mask = mask;
        _footToDeck = footToDeck;
        _members = members;
        _allowHover = allowHover;
        _carvers = BlacksiteLandingGeometry.WorldCarvers();
        // A null nodes array is treated as empty, so only the ring and radial seed families are
        // produced.
        _seeds = Seeds(_main, ship, nodes ?? Array.Empty<Vector3>()).GetEnumerator();
        // An unresolved entrance ends the search before any step, with the entrance refusal as its
        // only counted reason.
        if (!entrance.Resolved)
        {
            _entranceRefusal = entrance.Refusal;
            _reasons[_entranceRefusal] = 1;
            Rejections = 1;
            _gathering = false;
            Complete = true;
        }
    }
    // A verification of a sealed plan. Gathering and sorting stay skipped; the cached mode chooses the family below.
    internal bool IsProbe => _probe != null;
    /// <summary>
    /// Hover is allowed for every cached mode except Ground, so a ground probe never switches to
    /// hover. The base constructor runs first, so Complete below means the entrance itself was
    /// refused.
    /// </summary>
    internal BlacksiteLandingSearch(BlacksiteEntranceApproach entrance, Vector3 ship, int mask,
        float footToDeck, int members, BlacksiteLandingCacheEntry cached)
        : this(entrance, ship, null, mask, footToDeck, members, cached.Candidate.Mode != BlacksiteLandingSealMode.Ground)
    {
        _probe = cached;
        _gathering = false;
        var candidate = cached.Candidate;
        if (Complete)
        {
            Stale("entrance", _entranceRefusal);
            return;
        }
        var drift = Vector3.Distance(_main, candidate.Entrance);
        // The live entrance may sit at most ProbeEntranceMetres (1 m) from the entrance stored
        // with the cache.
        if (drift > ProbeEntranceMetres)
        {
            Stale("entrance", $"outside main is {drift:0.00}m from the cached {candidate.Entrance:F2}");
            return;
        }
        bool hover = candidate.Mode is BlacksiteLandingSealMode.HoverClear or BlacksiteLandingSealMode.HoverObstructed;
        // A ground cache tests its stored site as the only candidate, starting at the stored
        // heading; _candidate stays 0, and any refusal makes the probe stale.
        if (candidate.Mode == BlacksiteLandingSealMode.Ground && candidate.Heading is >= 0 and < 72)
        {
            _candidates.Add(candidate.Site);
            _heading = candidate.Heading;
        }
        else if (hover && candidate.PoseHeight is >= 0 and < 4 && candidate.Heading is >= 0 and < PoseYaws)
        {
            _hover = true;
            _poseStart = candidate.PoseHeight * PoseYaws + candidate.Heading;
            _poseEnd = _poseStart + 1;
            _frontier.Enqueue(candidate.Site);
        }
        else Stale("candidate", $"cached {SealModeName(candidate.Mode)} heading={candidate.Heading} poseHeight={candidate.PoseHeight} is not a pose this search tries");
    }
    /// <summary>
    /// Also called by Accept after a drift failure, which is why it resets Found.
    /// </summary>
    private void Stale(string check, string detail)
    {
        StaleCheck = check;
        StaleDetail = detail ?? "unknown";
        Found = false;
        Complete = true;
    }
    internal string StaleCheck { get; private set; }
    internal string StaleDetail { get; private set; }
    internal static string SealModeName(BlacksiteLandingSealMode mode) => mode switch
    {
        BlacksiteLandingSealMode.HoverObstructed => "hover-obstructed",
        BlacksiteLandingSealMode.HoverClear => "hover-clear",
        BlacksiteLandingSealMode.Ground => "ground",
        _ => "unknown"
    };
    /// <summary>
    /// Checks in order of precedence: entrance refusal first, then cache staleness, then the bound,
    /// then the hover phase, and finally the most common ground refusal.
    /// </summary>
    internal string FailureReason => Found ? null : _entranceRefusal ?? (StaleCheck != null ? $"cached landing stale at {StaleCheck}: {StaleDetail}" : BoundHit ? $"landing search hit its bound in the {(_hover ? "hover" : "ground")} phase; top refusal: {TopReason ?? "none"}" : _hover ? $"no rappel foot on the connected outside navmesh: {TopReason ?? "no outside navigation at the entrance"}" : TopReason ?? "no candidate sites were gathered");
    internal bool BoundHit { get; private set; }
    /// <summary>
    /// The most frequent refusal key, or null when nothing has been refused.
    /// </summary>
    private string TopReason => _reasons.Count != 0 ? _reasons.OrderByDescending(p => p.Value).First().Key : null;
    internal BlacksiteLandingCandidate SealedCandidate { get; private set; }
    internal string Summary =>
        (_probe != null ? $"probe={SealModeName(_probe.Candidate.Mode)}, " : "") +
        $"mode={(_hover ? "hover" : "ground")}, candidates={CandidateCount}, approaches={_approachesPassed}, rejected={Rejections}, slices={Slices}, maxSliceMs={MaxSliceMilliseconds:0.00}, maxStepMs={MaxStepMilliseconds:0.00}, longestStep={LongestStep}, supportRays={SupportRays}, hullQueries={HullQueries}, workSeconds={WorkSeconds:0.00}, maxPoses={MaximumPoses}, abandoned={_abandonedCandidates}, deckProofMs={BlacksiteShipNavigation.LastDeckProofMilliseconds:0.00}, reasons=[{(_groundShareExpired && !_hover ? GroundShareReason + ", " : "")}{string.Join(", ", _reasons.OrderByDescending(p => p.Value).Take(8).Select(p => $"{p.Key}:{p.Value}"))}], nearMiss=[{_nearMiss}]{(_hover ? $", feet={_feet}, frontier={_frontier.Count}, posesTried={_posesTried}" : _entranceRefusal is null ? ", entrance=[" + _entrance + "]" : "")}{(_groundSummary is null ? "" : $", groundWork={GroundWorkSeconds:0.00}s, groundSitesLeft={GroundSitesLeft}, groundSearch=[{_groundSummary}]")}";
    private const float ProbeEntranceMetres = 1f;
    private const float ProbeDriftMetres = 0.25f;
    private const float ProbeDriftDegrees = 1f;
    private long Work => SupportRays + HullQueries;
    /// <summary>
    /// After the hover switch this returns the frozen ground figure, so hover work does not raise
    /// it.
    /// </summary>
    internal float WorkSeconds => (float)((_groundWork < 0 ? Work : _groundWork) / GroundWorkPerSecond);
    /// <summary>
    /// Area mask passed to every NavMesh sample and raycast in this class.
    /// </summary>
    private const int OutsideArea = -9;
    internal const double OutsideShipSliceMilliseconds = 2;
    private static readonly System.Func<bool> OutsideShipProbe = BindOutsideShipProbe();
    /// <summary>
    /// Any exception while resolving the members leaves the probe null, which makes
    /// LocalPlayerOutsideShip return false.
    /// </summary>
    private static System.Func<bool> BindOutsideShipProbe()
    {
        try { return ResolveOutsideShipProbe(); } catch { return null; }
    }
    private static System.Func<bool> ResolveOutsideShipProbe()
    {
        // Tries the assembly-qualified name first, then scans every loaded assembly for a type
        // with that simple name.
        var type = System.Type.GetType("StartOfRound, Assembly-CSharp", throwOnError: false);
        if (type == null)
            foreach (var assembly in System.AppDomain.CurrentDomain.GetAssemblies())
            {
                type = assembly.GetType("StartOfRound", throwOnError: false);
                if (type != null) break;
            }
        var instance = type?.GetProperty("Instance", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
        var instanceField = instance != null ? null : type?.GetField("Instance", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
        var local = type?.GetField("localPlayerController", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
        var inShip = local?.FieldType.GetField("isInHangarShipRoom", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
        // Resolution fails as a whole when the static Instance member, the local player field or
        // the in-ship flag is missing.
        if ((instance == null && instanceField == null) || local == null || inShip == null) return null;
        // Reads Instance on every call, so a null instance or a null local player counts as not
        // outside.
        return () =>
        {
            var self = instance != null ? instance.GetValue(null) : instanceField.GetValue(null);
            if (self == null) return false;
            var me = local.GetValue(self);
            return me != null && !(bool)inShip.GetValue(me);
        };
    }
    /// <summary>
    /// A false result leaves Advance with its full millisecond budget; a true result caps the slice
    /// at the outside-ship budget.
    /// </summary>
    internal static bool LocalPlayerOutsideShip()
    {
        try { return OutsideShipProbe != null && OutsideShipProbe(); }
        catch { return false; }
    }
    /// <summary>
    /// Seeds come in three families: first square rings on a 3 m grid with Chebyshev radii 4 to 12
    /// (8r points each, 576 in all, 12 m to 36 m along the axes), then nine points around each
    /// node, then 480 radial points.
    /// </summary>
    private static IEnumerable<Vector3> Seeds(Vector3 main, Vector3 ship, Vector3[] nodes)
    {
        for (int ring = 4; ring <= 12; ring++)
            for (int x = -ring; x <= ring; x++)
                for (int z = -ring; z <= ring; z++)
                    if (Mathf.Max(Mathf.Abs(x), Mathf.Abs(z)) == ring)
                        yield return main + new Vector3(x * 3f, 0f, z * 3f);
        foreach (var node in nodes)
            foreach (var offset in NodeOffsets)
                yield return node + offset;
        // The radial family starts on the bearing from the entrance toward the ship; 48 steps of
        // pi/24 (7.5 degrees) make a full circle at each of the 10 radii.
        float basis = Mathf.Atan2((ship - main).z, (ship - main).x);
        foreach (var radius in new[] { 20f, 28f, 36f, 44f, 52f, 60f, 72f, 84f, 98f, 120f })
            for (int i = 0; i < 48; i++)
            {
                float angle = basis + i * Mathf.PI / 24f;
                yield return main + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
            }
    }
    /// <summary>
    /// Always runs one step even when that step overruns the budget, so the search makes progress
    /// on every call.
    /// </summary>
    internal void Advance(double milliseconds = 4, double outsideShipMilliseconds = OutsideShipSliceMilliseconds)
    {
        if (Complete) return;
        Slices++;
        _yieldFrame = false;
        var budget = LocalPlayerOutsideShip() ? Math.Min(milliseconds, outsideShipMilliseconds) : milliseconds;
        var watch = Stopwatch.StartNew();
        double last = 0;
        long stepStart = MoonContractTimingScope.Timestamp();
        // Charges the time since the previous mark to the current step kind, tracks the slowest
        // single step, and reports it to the timing scope.
        void Measure()
        {
            double now = watch.Elapsed.TotalMilliseconds;
            double cost = now - last;
            last = now;
            _stepCost[(int)_stepKind] = Math.Max(cost, _stepCost[(int)_stepKind] * 0.8);
            if (cost > MaxStepMilliseconds) { MaxStepMilliseconds = cost; LongestStep = _stepKind; }
            MoonContractTimingScope.Record(StepTimingNames[(int)_stepKind], stepStart);
        }
        Step();
        Measure();
        // No in-flight step longer than the remaining budget.
        while (!Complete && !_yieldFrame)
        {
            // Further steps run only while the remembered cost of the next kind fits in what is
            // left. With a 4 ms budget, 2.5 ms elapsed and an expected 1.6 ms, 4.1 >= 4 ends the
            // slice. A kind never measured has cost 0 and also ends the slice, so it first runs as
            // the opening step of a later slice.
            double expected = _stepCost[(int)PeekKind()];
            if (expected <= 0) break;
            if (watch.Elapsed.TotalMilliseconds + expected >= budget) break;
            stepStart = MoonContractTimingScope.Timestamp();
            Step();
            Measure();
        }
        MaxSliceMilliseconds = Math.Max(MaxSliceMilliseconds, watch.Elapsed.TotalMilliseconds);
    }
    // End the search at its bound with the hover last resort, if one was kept.
    // Returns the foot number; zero when there is none and the landing has failed.
    internal int ConcludeAtBound()
    {
        // Already-finished searches, including found ones, return 0 and are left unchanged.
        if (Complete) return 0;
        BoundHit = true;
        // The ground phase keeps no last resort, so a bound hit there ends without a plan.
        if (_hover && _lastResort is { } lastResort)
        {
            (_origin, _rotation, _access, _exit, _egress, _detail, _route) = lastResort;
            Accept(corridorClear: false, lipNavGap: float.NaN);
            return _lastResortFoot;
        }
        Complete = true;
        return 0;
    }
    private StepKind PeekKind()
    {
        // Mirrors the dispatch in Step without side effects, so Advance can look up the expected
        // cost of the next step before running it.
        if (_hover) return _hoverStage == StepKind.RoutePath ? (_route.NextAdvanceBuildsLeg ? StepKind.RoutePath : StepKind.RouteSample) : _hoverStage;
        if (_gathering) return StepKind.Gather;
        if (_sortPending) return StepKind.Sort;
        if (_candidate >= _candidates.Count) return StepKind.None;
        if (_route != null)
        {
            if (!_route.Complete) return _route.NextAdvanceBuildsLeg ? StepKind.RoutePath : StepKind.RouteSample;
            if (_accessPhase >= 3) return StepKind.Deck;
            // Phase 0 maps to None because that step only yields a frame after the route
            // completes.
            return _accessPhase == 0 ? StepKind.None : _accessPhase == 1 ? StepKind.Egress : StepKind.Ladder;
        }
        return !_boardingPending ? (_bankPending ? StepKind.PlacementBank : StepKind.Placement) : StepKind.Boarding;
    }

    private void Step()
    {
        _stepKind = StepKind.None;
        if (_hover) { HoverStep(); return; }
        if (_gathering)
        {
            _stepKind = StepKind.Gather;
            // Gathering stops at 2048 candidates or when the seeds run out, whichever comes first;
            // the Sort step follows.
            if (_candidates.Count < 2048 && _seeds.MoveNext()) Add(_seeds.Current);
            else { _seeds.Dispose(); _gathering = false; _sortPending = true; }
            return;
        }
        if (_sortPending)
        {
            _stepKind = StepKind.Sort;
            _sortPending = false;
            var keys = new float[_candidates.Count];
            for (int i = 0; i < keys.Length; i++)
                keys[i] = FlatDistance(_candidates[i], _main) + Mathf.Abs(_candidates[i].y - _main.y) * 8f;
            var arr = _candidates.ToArray();
            // Sorts arr in place by the parallel keys array, and the list is rebuilt in that
            // order.
            Array.Sort(keys, arr);
            _candidates.Clear();
            _candidates.AddRange(arr);
            return;
        }
        // The share only expires between candidates' routes; an approach already in flight
        // finishes first.
        if (_allowHover && _route == null && WorkSeconds > GroundShareSeconds) _groundShareExpired = true;
        if (_candidate >= _candidates.Count || _groundShareExpired)
        {
            if (!_allowHover)
            {
                Complete = true;
                return;
            }
            // The ground summary and work figure are captured before the shared state is cleared.
            // Step costs are reset because hover steps have different costs.
            GroundSitesLeft = _candidates.Count - _candidate;
            _groundSummary = Summary;
            _groundWork = Work;
            _hover = true;
            _candidates.Clear();
            _cells.Clear();
            _reasons.Clear();
            _nearDepth = -1;
            _nearMiss = null;
            Array.Clear(_stepCost, 0, _stepCost.Length);
            // The flood starts from the navmesh point within 1.5 m of the entrance nav position.
            // If there is none, the frontier stays empty and the next hover step completes without
            // a plan.
            if (NavMesh.SamplePosition(_entrance.Nav, out var hit, 1.5f, OutsideArea)) Visit(hit.position);
            return;
        }
        if (_route != null)
        {
            bool builds = _route.NextAdvanceBuildsLeg;
            _stepKind = builds ? StepKind.RoutePath : StepKind.RouteSample;
            _route.Advance(1);
            if (!_route.Complete) return;
            if (!_route.Success) { Refuse(_route.Reason, 3, "route"); NextHeading(); return; }
            if (_accessPhase < 3)
            {
                // A completed route yields one frame before the egress proof begins.
                if (_accessPhase == 0) { _accessPhase = 1; _yieldFrame = true; return; }
                _yieldFrame = true;
                if (_accessPhase == 1)
                {
                    _stepKind = StepKind.Egress;
                    if (!BlacksiteShipNavigation.TryEgressSlots(_rotation, _exit, _members, _mask, out _egress, out var egressReason))
                    { Refuse(egressReason, 2, "egress"); NextHeading(); return; }
                    _accessPhase = 2;
                    _ladderVariant = 0;
                    _ladderRefusal = null;
                    return;
                }
                _stepKind = StepKind.Ladder;
                // One clearance variant is tried per step. The latest non-null reason is kept, and
                // the heading is refused only after every variant in LadderRouteClearances has
                // failed.
                if (BlacksiteShipNavigation.TryLadderGroundRouteVariant(_origin, _rotation,
                    BlacksitePhysicalStep.ProbeTransform, _exit, in _access, _mask, _ladderVariant, out var ladderRoute,
                    out float ladderSeparation, out var ladderReason))
                { _accessPhase = 3; return; }
                if (ladderReason != null) _ladderRefusal = ladderReason;
                if (++_ladderVariant >= BlacksiteShipNavigation.LadderRouteClearances.Length)
                { Refuse(_ladderRefusal ?? "no ground approach to ladder", 2, "ladder"); NextHeading(); return; }
                return;
            }
            _stepKind = StepKind.Deck;
            // The deck proof can span several calls: false without a failure means it is still
            // running, so the frame yields and the same step is retried.
            if (!BlacksiteShipNavigation.AdvanceCandidateDeck(_rotation, in _access, out var deckFailure,
                out var deckReason, out float rearwardSeparationMetres))
            {
                if (deckFailure) { Refuse(deckReason, 4, "deck"); NextHeading(); return; }
                _yieldFrame = true;
                return;
            }
            Accept(corridorClear: true, rearwardSeparationMetres);
            return;
        }
        // Boarding runs in its own step after the corridor proof. It copies the corridor's proven
        // altitude into the access before the ground route is built.
        if (_boardingPending)
        {
            _boardingPending = false;
            _stepKind = StepKind.Boarding;
            if (!BlacksiteBoardingGeometry.TryAccess(_origin, _rotation, _mask, _footToDeck, out _access, out _exit, out var boardingReason, null, _members, true))
            { Refuse(boardingReason, 2, "boarding"); NextHeading(); return; }
            _access.Altitude = _provenAltitude;
            _route = new BlacksiteLandingApproach(_origin, _rotation, _exit, _entrance, _mask, false);
            return;
        }
        // The ship faces the entrance and then turns by heading times 5 degrees, so 72 headings
        // cover a full turn; heading 18 turns 90 degrees clockwise seen from above.
        var site = _candidates[_candidate];
        var toward = Vector3.ProjectOnPlane(_main - site, Vector3.up);
        _rotation = Quaternion.LookRotation(toward.sqrMagnitude > 0.01f ? toward.normalized : Vector3.forward)
            * Quaternion.Euler(0, _heading * 5f, 0);
        // The nest check is skipped on the banked retry because the same site and heading already
        // passed it.
        if (!_bankPending && NestBlocksLanding(site, out var nestReason)) { Refuse(nestReason, 0, "nest"); NextHeading(); return; }
        bool banking = _bankPending;
        _bankPending = false;
        if (!banking)
        {
            // Reset first so LastTotalSupportRays counts only this corner check when it is added
            // to SupportRays.
            BlacksiteLandingGeometry.LastTotalSupportRays = 0;
            _stepKind = StepKind.Placement;
            if (!BlacksiteLandingGeometry.TryCornerSupport(site, _rotation, _mask, _footToDeck, out var supportReason))
            {
                SupportRays += BlacksiteLandingGeometry.LastTotalSupportRays;
                Refuse(supportReason, 0, "corner");
                NextHeadingAfterSupportFailure();
                return;
            }
            SupportRays += BlacksiteLandingGeometry.LastTotalSupportRays;
            // _origin is set to the site so the near-miss text names this site rather than an
            // older one.
            if (BlacksiteLandingGeometry.CabinBlockedAtEveryDeck(site, _rotation, _mask, out var cabinReason))
            { _origin = site; Refuse(cabinReason, 1, "cabin"); NextHeading(); return; }
        }
        else _stepKind = StepKind.PlacementBank;
        bool support = BlacksiteLandingGeometry.TrySupport(site, banking ? _bankedRotation : _rotation, _mask, _footToDeck,
            out _origin, out var reason, null, null);
        SupportRays += BlacksiteLandingGeometry.LastSupportRays;
        HullQueries += BlacksiteLandingGeometry.LastHullQueries;
        // Reports 2 when a banked retry was needed, otherwise 1.
        MaximumPoses = Math.Max(MaximumPoses, banking ? 2 : 1);
        // When unbanked support fails and a banked rotation exists, the same heading is retried in
        // the next step as PlacementBank, without counting a refusal.
        if (!banking && !support
            && BlacksiteLandingGeometry.TryBankedRotation(_rotation, reason, out _bankedRotation))
        {
            _bankPending = true;
            return;
        }
        if (banking && support) { _rotation = _bankedRotation; BlacksiteLandingGeometry.LastSupportDetail += " tilt=" + Vector3.Angle(Vector3.up, _rotation * Vector3.up).ToString("0.0"); }
        if (!support)
        {
            // Only a continuous-support failure counts toward abandoning the site; other support
            // failures reset the consecutive count through NextHeading.
            bool canMoveOn = reason != null && reason.EndsWith("lacks continuous support", StringComparison.Ordinal);
            Refuse(reason, 1, "support");
            if (canMoveOn) NextHeadingAfterSupportFailure();
            else NextHeading();
            return;
        }
        _detail = BlacksiteLandingGeometry.LastSupportDetail;
        _banked = banking;
        // Carver overlap and the flight corridor are checked last. The corridor also supplies the
        // altitude that boarding copies into the access.
        if (BlacksiteLandingGeometry.DeckCarved(_origin, _rotation, _carvers, out reason))
        { Refuse(reason, 1, "carver"); NextHeading(); return; }
        if (!BlacksiteFlightCorridor.Clear(_origin, _rotation, _mask, null, out _provenAltitude, out reason))
        { Refuse(reason, 1, "corridor"); NextHeading(); return; }
        _boardingPending = true;
    }

    private static NestProbeDelegate BindNestProbe()
    {
        // Looked up by full name inside this assembly, including non-public methods.
        var probe = typeof(BlacksiteLandingSearch).Assembly
            .GetType("TelviVia.Escalations.BlacksiteRetrieval.BlacksiteHazardAwareness", throwOnError: false)
            ?.GetMethod("NestBlocksLanding", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        // With throwOnBindFailure set to false, a signature mismatch yields null instead of
        // throwing.
        return probe == null ? null : (NestProbeDelegate)Delegate.CreateDelegate(typeof(NestProbeDelegate), probe, throwOnBindFailure: false);
    }
    internal static bool NestBlocksLanding(Vector3 origin, out string reason)
    {
        reason = null;
        return NestProbe != null && NestProbe(origin, out reason);
    }
    /// <summary>
    /// Clears all per-heading state and advances the heading; the 72nd heading wraps to the next
    /// site and also clears the consecutive support-failure count.
    /// </summary>
    private void NextHeading()
    {
        _route = null;
        _accessPhase = 0;
        _bankPending = _boardingPending = false;
        _supportFailures = 0;
        if (++_heading >= 72) { _heading = 0; _candidate++; }
    }
    /// <summary>
    /// Counts consecutive support failures. With 8 in a row on one site, the remaining headings are
    /// skipped: for example, failures on headings 0 to 7 move straight to the next site.
    /// </summary>
    private void NextHeadingAfterSupportFailure()
    {
        _route = null;
        _accessPhase = 0;
        _bankPending = _boardingPending = false;
        if (++_supportFailures >= ConsecutiveSupportFailuresToAbandon) { _supportFailures = 0; _abandonedCandidates++; _heading = 0; _candidate++; return; }
        if (++_heading >= 72) { _heading = 0; _candidate++; _supportFailures = 0; }
    }
    private StepKind _stepKind;
    private bool _sortPending;
    private void HoverStep()
    {
        _stepKind = _hoverStage;
        switch (_hoverStage)
        {
            case StepKind.Frontier:
                // An empty frontier accepts the kept last resort if there is one; otherwise the
                // search ends without a plan.
                if (_frontier.Count == 0)
                {
                    if (_lastResort is { } fallback) { (_origin, _rotation, _access, _exit, _egress, _detail, _route) = fallback; Accept(corridorClear: false, float.NaN); return; }
                    Complete = true;
                    return;
                }
                _foot = _frontier.Dequeue();
                _floodFoot = _foot;
                // Expands the eight neighbours 2 m away. Each must snap to the navmesh within 1.5
                // m, lie in an unvisited cell, and be reachable from the foot by an unobstructed
                // navmesh raycast. Probes skip this so only the cached foot is tried.
                if (_probe is null)
                    for (int dx = -1; dx <= 1; dx++)
                        for (int dz = -1; dz <= 1; dz++)
                            if (dx != 0 || dz != 0)
                            {
                                if (NavMesh.SamplePosition(_foot + new Vector3(dx * 2f, 0f, dz * 2f), out var step, 1.5f, OutsideArea)
                                    && !_visited.Contains(Cell(step.position)) && !NavMesh.Raycast(_foot, step.position, out _, OutsideArea))
                                    Visit(step.position);
                            }
                _feet++;
                _origin = _foot;
                _rotation = Quaternion.identity;
                _detail = $"foot={_foot:F2}";
                _hoverStage = StepKind.Foot;
                break;
            case StepKind.Foot:
                SupportRays++;
                // The foot must have ground under it and snap to floor navigation within 0.6 m,
                // and the snapped point must be free for the probe transform.
                if (!BlacksiteLandingGeometry.ProbeGround(_foot, 1f, _mask, null, out var ground, out var footReason)
                    || !BlacksiteLandingGeometry.TryFloorNav(ground.point, _mask, out _foot, 0.6f))
                { Refuse("rappel foot has no supported navigation", 0, "foot"); NextFoot(); break; }
                if (!BlacksitePhysicalStep.CanOccupy(BlacksitePhysicalStep.ProbeTransform, _foot, _mask, out var nearCollider))
                { Refuse($"rappel foot blocked by {(nearCollider != null ? nearCollider.name : "saturated query")}", 0, "foot"); NextFoot(); break; }
                _hoverStage = StepKind.StepOff;
                break;
            case StepKind.StepOff:
                // Tries eight directions 45 degrees apart, starting toward the entrance, each 2 m
                // from the foot. The first direction with floor navigation and a drop to staging
                // sets _exit and starts the poses at _poseStart.
                var toward = Vector3.ProjectOnPlane(_entrance.Nav - _foot, Vector3.up);
                _facing = Quaternion.LookRotation(toward.sqrMagnitude > 0.01f ? toward.normalized : Vector3.forward);
                var offFailure = "rappel step-off has no supported ground";
                for (int turn = 0; turn < 8; turn++)
                {
                    if (!BlacksiteLandingGeometry.TryFloorNav(_foot + _facing * Quaternion.Euler(0f, turn * 45f, 0f)
                        * Vector3.forward * 2f, _mask, out _exit, 0.6f)
                        || !BlacksiteShipNavigation.TryDropToStaging(_foot, _exit, _mask, out offFailure)) continue;
                    _pose = _poseStart;
                    _footPoses = 0;
                    _hasPose = false;
                    _hoverStage = StepKind.Pose;
                    break;
                }
                // The reported reason is the last drop-to-staging failure, or the default text
                // when no direction had floor navigation.
                if (_hoverStage != StepKind.Pose) { Refuse(offFailure, 1, "step-off"); NextFoot(); }
                break;
            case StepKind.Pose:
                HoverPose();
                break;
            case StepKind.RoutePath:
                _stepKind = _route.NextAdvanceBuildsLeg ? StepKind.RoutePath : StepKind.RouteSample;
                _route.Advance(1);
                if (!_route.Complete) return;
                if (!_route.Success) { Refuse(_route.Reason, 3, "route"); NextFoot(); return; }
                _hoverStage = StepKind.Egress;
                break;
            // Reached in the Egress stage. When egress slots cannot be proved, they are derived
            // from the route waypoints. A clear corridor is accepted at once; an obstructed one is
            // stored as the last resort and the flood moves to the next foot.
            default:
                if (!BlacksiteShipNavigation.TryEgressSlots(_rotation, _exit, _members, _mask, out _egress, out _))
                    _egress = RouteEgress(_route.Waypoints);
                if (_corridorClear) { Accept(corridorClear: true, float.NaN); return; }
                _lastResort = (_origin, _rotation, _access, _exit, _egress, _detail, _route);
                _lastResortFoot = _feet;
                // The candidate is captured now, because _floodFoot and _routedPose change as
                // later feet are searched.
                _lastResortCandidate = HoverCandidate(BlacksiteLandingSealMode.HoverObstructed);
                NextFoot();
                break;
        }
    }
    /// <summary>
    /// Evaluates at most one pose per call. Poses whose origin lies within 24 m of the ship on the
    /// flat are skipped without cost inside the loop.
    /// </summary>
    private void HoverPose()
    {
        while (_pose < _poseEnd)
        {
            int current = _pose++;
            // For a pose index i, the yaw is (i % 18) * 20 degrees and the height is PoseHeights[i
            // / 18]; i = 41 gives a 100-degree yaw at 14 m.
            _rotation = _facing * Quaternion.Euler(0f, current % PoseYaws * 20, 0f);
            // The origin is placed so that the rotated cable top sits exactly PoseHeights metres
            // straight above the foot.
            _origin = _foot - _rotation * BlacksiteRappelGeometry.CableTopLocal
                + Vector3.up * PoseHeights[current / PoseYaws];
            if (!(FlatDistance(_origin, _ship) < 24f))
            {
                _posesTried++;
                int concurrentPoses = MaximumPoses;
                MaximumPoses = Math.Max(concurrentPoses, ++_footPoses);
                BlacksiteLandingGeometry.LastHullQueries = 0;
                bool armed = BlacksiteRappelGeometry.TryPose(_origin, _rotation, _foot, _mask, _footToDeck,
                    out _access, out var reason, null, null);
                HullQueries += BlacksiteLandingGeometry.LastHullQueries;
                if (!armed) { Refuse(reason, 2, "pose"); return; }
                // A clear corridor writes its proven altitude into the access and starts the route
                // for this pose at once.
                if (BlacksiteFlightCorridor.Clear(_origin, _rotation, _mask, null, out _access.Altitude, out reason))
                { BeginHoverRoute(corridorClear: true, current); return; }
                // Keeps only the first armed pose with an obstructed corridor on this foot, and
                // only while no last resort exists.
                if (!_hasPose && _lastResort is null) { _hasPose = true; _poseOrigin = _origin;
                    _poseRotation = _rotation; _poseAccess = _access; _keptPose = current; }
                Refuse(reason, 2, "corridor");
                return;
            }
        }
        // After every pose has been tried, the kept obstructed pose is routed with its altitude
        // fixed at 75.
        if (_hasPose)
        {
            _origin = _poseOrigin;
            _rotation = _poseRotation;
            _access = _poseAccess;
            _access.Altitude = 75f;
            BeginHoverRoute(corridorClear: false, _keptPose);
        }
        else
        {
            // Reports a refusal only when every pose was skipped for ship proximity, since the
            // other failures were already refused.
            if (_footPoses == 0) Refuse("hover too close to crew ship", 1, "pose");
            NextFoot();
        }
    }
    private void BeginHoverRoute(bool corridorClear, int pose)
    {
        _corridorClear = corridorClear;
        _routedPose = pose;
        _detail = $"hover rappel={_access.DropHeight:0.00}m foot={_foot:F2} corridor={(corridorClear ? "clear" : "obstructed")}";
        _route = new BlacksiteLandingApproach(_origin, _rotation, _exit, _entrance, _mask, true);
        _hoverStage = StepKind.RoutePath;
    }
    private void NextFoot() { _route = null; _hoverStage = StepKind.Frontier; }
    /// <summary>
    /// Cells are 2 m across horizontally and 2.5 m tall, so floors stacked above one another fall
    /// into different cells.
    /// </summary>
    private static (int, int, int) Cell(Vector3 p) => (Mathf.FloorToInt(p.x / 2f), Mathf.FloorToInt(p.z / 2f), Mathf.FloorToInt(p.y / 2.5f));
    private void Visit(Vector3 p) { if (_visited.Add(Cell(p))) _frontier.Enqueue(p); }

    /// <summary>
    /// Walks the route waypoints and takes one staging slot per member. A waypoint within 1.12 m on
    /// the flat of an already-taken slot is skipped. Unfilled slots fall back to _exit, so four
    /// members with two slots found end with two copies of _exit.
    /// </summary>
    private Vector3[] RouteEgress(Vector3[] route)
    {
        var slots = new Vector3[_members];
        int count = 0, waypoint = 0;
        while (waypoint < route.Length && count < slots.Length)
        {
            bool distinct = true;
            for (int i = 0; i < count && distinct; i++) distinct = FlatDistance(slots[i], route[waypoint]) >= 1.12f;
            if (distinct && BlacksiteShipNavigation.TryStagingSlot(_exit, route[waypoint], _mask, out var slot, out _)) slots[count++] = slot;
            waypoint++;
        }
        while (count < slots.Length) slots[count++] = _exit;
        return slots;
    }

    /// <summary>
    /// Requires _route to be set, because the ground route, its length and the plan are taken from
    /// it.
    /// </summary>
    private void Accept(bool corridorClear, float lipNavGap)
    {
        // Counted once per traversal, before the cached-plan drift check.
        _approachesPassed++;
        Found = true;
        _access.GroundRoute = _route.Waypoints;
        Detail = _probe == null ? _detail : "probe " + _detail;
        RouteMetres = _route.Metres;
        LipNavGap = lipNavGap;
        Plan = new BlacksiteLandingPlan(_origin, _rotation, in _access, _exit, _egress, corridorClear);
        // An obstructed hover acceptance seals the candidate captured when the last resort was
        // stored, not the current foot.
        SealedCandidate = _hover
            ? (corridorClear ? HoverCandidate(BlacksiteLandingSealMode.HoverClear) : _lastResortCandidate)
            : new BlacksiteLandingCandidate
            {
                Mode = BlacksiteLandingSealMode.Ground,
                Site = _candidates[_candidate], Heading = _heading, PoseHeight = -1, Entrance = _main,
                Proofs = _banked ? GroundBankedProofs : GroundProofs
            };
        Complete = true;
        if (_probe == null) return;
        float metres = Vector3.Distance(Plan.Origin, _probe.Plan.Origin);
        float degrees = Quaternion.Angle(Plan.Rotation, _probe.Plan.Rotation);
        // A re-proved pose more than 0.25 m or 1 degree from the cached plan discards the plan and
        // marks the cache stale.
        if (metres > ProbeDriftMetres || degrees > ProbeDriftDegrees)
        { Plan = default; SealedCandidate = default; Stale("drift", $"re-proved pose is {metres:0.000}m and {degrees:0.00}deg from the cached plan"); }
    }
    /// <summary>
    /// The yaw index and height index are recovered from the routed pose: pose 41 gives Heading 5
    /// and PoseHeight 2.
    /// </summary>
    private BlacksiteLandingCandidate HoverCandidate(BlacksiteLandingSealMode mode) => new()
    {
        Mode = mode,
        Site = _floodFoot, Heading = _routedPose % PoseYaws, PoseHeight = _routedPose / PoseYaws, Entrance = _main,
        Proofs = mode == BlacksiteLandingSealMode.HoverClear ? HoverClearProofs : HoverObstructedProofs
    };

    private void Add(Vector3 seed)
    {
        float dist = FlatDistance(seed, _main);
        // Seeds are dropped when they are nearer than 12 m or farther than 150 m from the entrance
        // on the flat, or within 24 m of the ship.
        if (dist < 12f || FlatDistance(seed, _ship) < 24f || dist > 150f)
            return;
        // Both probe hits are offered to AddFloor; when they land on the same floor, the duplicate
        // check drops the second.
        if (BlacksiteLandingGeometry.ProbeGround(seed, 4f, _mask, null, out var hit, out _)) AddFloor(hit.point);
        if (BlacksiteLandingGeometry.ProbeGround(seed, 32f, _mask, null, out var top, out _)) AddFloor(top.point);
    }

    /// <summary>
    /// A point is a duplicate when an existing candidate lies within 1.5 m on the flat and within 1
    /// m vertically. Because 1.5 m is less than the 3 m cell size, scanning the 3 by 3 block of
    /// cells finds every such neighbour.
    /// </summary>
    private void AddFloor(Vector3 p)
    {
        int cx = Mathf.FloorToInt(p.x / 3f), cz = Mathf.FloorToInt(p.z / 3f);
        for (int dx = -1; dx <= 1; dx++)
            for (int dz = -1; dz <= 1; dz++)
                if (_cells.TryGetValue((cx + dx, cz + dz), out var list))
                    for (int i = 0; i < list.Count; i++)
                        if (FlatDistance(list[i], p) <= 1.5f && Mathf.Abs(list[i].y - p.y) < 1.0f) return;
        _candidates.Add(p);
        if (!_cells.TryGetValue((cx, cz), out var bucket)) _cells[(cx, cz)] = bucket = new List<Vector3>();
        bucket.Add(p);
    }

    private void Reject(string reason, int depth)
    {
        Rejections++;
        reason = reason ?? "unknown";
        // Everything from the first " at " or " detail=" onward is cut off, so refusals that
        // differ only in position or detail share one count.
        string key = reason.Split(new[] { " at ", " detail=" }, StringSplitOptions.None)[0];
        if (key.StartsWith("gear feet spread")) key = "gear feet spread exceeds limit";
        if (_reasons.ContainsKey(key)) _reasons[key]++; else _reasons[key] = 1;
        // Only a strictly deeper refusal replaces the near miss, so the first refusal at each new
        // depth is the one reported.
        if (depth > _nearDepth)
        {
            _nearDepth = depth;
            _nearMiss = $"{_origin} yaw={_rotation.eulerAngles.y:0.0} reason={reason} {_detail}";
        }
    }
    /// <summary>
    /// In probe mode any refusal makes the cache stale, except a corridor refusal while verifying a
    /// hover-obstructed plan, because that plan was sealed with an obstructed corridor.
    /// </summary>
    private void Refuse(string reason, int depth, string check)
    {
        Reject(reason, depth);
        if (_probe != null && !(_hover && check == "corridor" && _probe.Candidate.Mode == BlacksiteLandingSealMode.HoverObstructed))
            Stale(check, reason);
    }

    /// <summary>
    /// Builds one log line; a missing reason, drop or station prints "none", and a NaN lip gap also
    /// prints "none".
    /// </summary>
    internal static string FormatLandingLine(string outcome, string reason, float seconds, int slices,
        double maxSliceMilliseconds, int approaches, Vector3? drop, Vector3? station, float lipNavGap,
        string cache = null) =>
        $"outcome={outcome}, reason={(string.IsNullOrEmpty(reason) ? "none" : reason)}, seconds={seconds:0.0}, slices={slices}, maxSliceMs={maxSliceMilliseconds:0.00}, approaches={approaches}, drop={(drop is { } d ? d.ToString("F2") : "none")}, station={(station is { } s ? s.ToString("F2") : "none")}, lipNavGap={(float.IsNaN(lipNavGap) ? "none" : lipNavGap.ToString("0.000") + "m")}" + (cache is null ? "" : $", cache={cache}");

    /// <summary>
    /// Measures horizontal distance only, ignoring height.
    /// </summary>
    private static float FlatDistance(Vector3 a, Vector3 b) =>
        Vector3.ProjectOnPlane(a - b, Vector3.up).magnitude;
}
