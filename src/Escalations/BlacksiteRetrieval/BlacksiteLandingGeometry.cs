/*
 * Decides whether the ship can land at a given pose and whether a soldier can walk from a landing
 * spot to an entrance, using physics queries and NavMesh sampling. ConfigureShip must succeed
 * first: it checks the ship prefab's measured anchors and copies the lower-hull sample points that
 * later clearance checks read. TryGroundPlacement runs TrySupport on a level pose, then on one
 * banked pose; TrySupport ends in ClearUsableVolume. ResolveEntranceApproach finds a floor-backed
 * NavMesh point near a door, and RouteCheck walks a route to it in 0.15 m samples, spread over
 * Advance calls. Static hit buffers and the Last* diagnostic fields are shared by all calls and
 * overwritten by each query.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using TelviVia.Escalations._Shared;
using Hull = TelviVia.Escalations.BlacksiteRetrieval.BlacksiteHullBlockers;
using Steps = TelviVia.Escalations.BlacksiteRetrieval.BlacksitePhysicalStep;

namespace TelviVia.Escalations.BlacksiteRetrieval {
/// <summary>
/// Every query reuses the same static buffers and diagnostic fields, so calls must run one at a
/// time, and each result must be read before the next query starts.
/// </summary>
internal static class BlacksiteLandingGeometry
{
    internal const float MaximumRelief = 3.5f;
    /// <summary>
    /// These cabin constants describe a box in ship-local space: 6.8 m wide, 22.35 m long, shifted
    /// 0.675 m along local Z, and spanning CabinFloor to HullTop (0.04 to 5.96 m) above the deck
    /// origin.
    /// </summary>
    internal const float CabinHalfWidth = 3.4f;
    internal const float HullTop = 5.96f;
    internal const float CabinFloor = 0.04f;
    internal const float CabinZ = 0.675f;
    internal const float CabinHalfLength = 11.175f;
    /// <summary>
    /// Four rings times twelve headings give up to 48 ring samples around a door, 30 degrees apart,
    /// plus one sample at the door itself.
    /// </summary>
    private const int ApproachRings = 4;
    private const int ApproachHeadings = 12;
    /// <summary>
    /// A start and end NavMesh point this close, in straight-line distance, may be joined by a
    /// direct two-corner leg when no connected path is found.
    /// </summary>
    internal const float ShortLegMetres = 6f;
    /// <summary>
    /// Assigned only when ConfigureShip passes every check; otherwise it stays null.
    /// </summary>
    internal static Transform ShipGeometry { get; private set; }

    /// <summary>
    /// Checks the prefab in a fixed order and stops at the first failure, with a readable reason:
    /// the V2 geometry child, each landing foot, both ladders, then the hull samples.
    /// </summary>
    internal static bool ConfigureShip(Transform ship, out string reason)
    {
        // Both are cleared before any check, so a refused prefab never leaves the samples of an
        // earlier ship for ClearUsableVolume to use.
        LowerHullSamples = null;
        ShipGeometry = null;
        if (ship == null) { reason = "the BlacksiteShip prefab is missing, so there are no measured feet or ladders"; return false; }
        if (ship.Find("BlacksiteGeometryV2") == null) { reason = "'BlacksiteGeometryV2' is missing from the ship prefab (this bundle predates the V2 geometry)"; return false; }
        for (var index = 0; index < BlacksiteLandingGearPolicy.Feet.Length; index++)
        {
            var anchor = ship.Find("LandingFoot" + index);
            var foot = BlacksiteLandingGearPolicy.Feet[index];
            if (anchor == null) { reason = "anchor 'LandingFoot" + index + "' is missing from the ship prefab"; return false; }
            // The expected anchor is the policy foot's X/Z with its depth below the deck origin;
            // an anchor more than 1 cm away refuses the prefab.
            var measured = new Vector3(foot.X, -BlacksiteLandingGearPolicy.FootDepths[index], foot.Z);
            var miss = Vector3.Distance(anchor.localPosition, measured);
            if (miss > 0.01f) { reason = "anchor 'LandingFoot" + index + "' sits at " + anchor.localPosition + ", " + miss.ToString("0.000") + " m from the measured " + measured; return false; }
        }
        // Ladders 0 and 1 must each have all six named parts, so twelve lookups in total.
        for (var index = 0; index < 2; index++)
            foreach (var suffix in new[] { "LadderRungBottom", "LadderBottom", "LadderTop", "LadderNode", "LadderHorizontal", "LadderTrigger" })
                if (ship.Find(suffix + index) == null) { reason = "ladder part '" + suffix + index + "' is missing from the ship prefab"; return false; }
        var samples = ship.Find("LandingHullSamples");
        if (samples == null) { reason = "'LandingHullSamples' is missing from the ship prefab"; return false; }
        // Between 1 and 192 samples are accepted; each one costs one downward ray per clearance
        // check in ClearUsableVolume.
        if (samples.childCount == 0 || samples.childCount > 192) { reason = "'LandingHullSamples' has " + samples.childCount + " children, expected 1 to 192"; return false; }
        LowerHullSamples = new Vector3[samples.childCount];
        for (var index = 0; index < samples.childCount; index++) LowerHullSamples[index] = samples.GetChild(index).localPosition;
        ShipGeometry = ship;
        reason = null;
        return true;
    }
    /// <summary>
    /// Shared NonAlloc buffers. A query that fills the whole buffer is treated as saturated and
    /// refused, because more hits may have been cut off.
    /// </summary>
    private static readonly Collider[] Overlaps = new Collider[128];
    private static readonly RaycastHit[] GroundHits = new RaycastHit[64];
    /// <summary>
    /// Overwritten by every TrySupport call that gets past the per-foot loop; TryGroundPlacement
    /// appends the tilt to it when the banked pose succeeds.
    /// </summary>
    internal static string LastSupportDetail = string.Empty;

    private enum WalkRefusal { None, Unsupported, StepTooHigh, Footprint, Blocked }

    internal static Vector3[] LowerHullSamples;
    /// <summary>
    /// LastSupportRays is reset by each TrySupport call. LastTotalSupportRays is reset only by
    /// TryGroundPlacement, so it sums rays over both poses.
    /// </summary>
    internal static int LastSupportRays, LastTotalSupportRays, LastHullQueries;
    internal static int LastPoseCount;
    internal static float LastCornerDeckLow, LastCornerDeckHigh;
    /// <summary>
    /// Ground heights per foot from the latest TrySupport. TryBankedRotation reads them, so it is
    /// only meaningful right after a TrySupport that reached the stability test.
    /// </summary>
    private static readonly float[] SupportHeights = new float[4];
    /// <summary>
    /// Three probe points per foot: the anchor itself and two points about 16 cm fore and aft,
    /// slightly offset sideways, so one pebble-sized hit cannot carry a foot.
    /// </summary>
    private static readonly Vector3[] PatchOffsets = { Vector3.zero, new(0.025f, 0f, 0.16f), new(-0.025f, 0f, -0.16f) };

    /// <summary>
    /// Finds the deck height at which every foot rests on ground, then checks that the feet in
    /// contact form a stable base, then checks the clearance volumes. origin keeps the candidate's
    /// X/Z and takes the computed deck as Y.
    /// </summary>
    internal static bool TrySupport(Vector3 candidate, Quaternion rotation, int mask, float footToDeck,
        out Vector3 origin, out string reason, Transform ignoreRoot = null, Transform attachedCargo = null)
    {
        origin = candidate;
        reason = null;
        LastSupportRays = LastHullQueries = 0;
        // Ignores yaw and measures only how far the rotated up axis leans; 8.01 leaves a small
        // margin over the 8-degree clamp in TryBankedRotation.
        if (Vector3.Angle(Vector3.up, rotation * Vector3.up) > 8.01f)
        { reason = "gear tilt exceeds 8 degrees"; return false; }
        var feet = BlacksiteLandingGearPolicy.Feet;
        var heights = new float[feet.Length];
        var deck = float.NegativeInfinity;
        var debug = "feet=[";
        for (var index = 0; index < feet.Length; index++)
        {
            var foot = feet[index];
            // The highest and lowest hits of the patch; their difference is the vertical spread
            // across the patch.
            float highest = float.NegativeInfinity, lowest = float.PositiveInfinity;
            var contacts = 0;
            var anchor = new Vector3(foot.X, -BlacksiteLandingGearPolicy.FootDepths[index], foot.Z);
            foreach (var patch in PatchOffsets)
            {
                var top = candidate + rotation * (anchor + patch);
                // Every ray starts from the candidate height, not from the rotated foot height.
                // With ignoreRoot set, the start drops by footToDeck first.
                top.y = candidate.y - (ignoreRoot != null ? footToDeck : 0f);
                LastSupportRays++;
                LastTotalSupportRays++;
                if (!ProbeSupportGround(top, footToDeck, mask, ignoreRoot, out var probeHit)) continue;
                // Hits with normal.y below 0.8, slopes steeper than about 37 degrees, do not count
                // as contact.
                if (probeHit.normal.y < 0.8f) continue;
                contacts++;
                highest = Mathf.Max(highest, probeHit.point.y);
                lowest = Mathf.Min(lowest, probeHit.point.y);
            }
            // At least two of the three probes must land, and they may differ by at most 0.3 m;
            // for example, hits at 10.0 and 10.35 refuse the foot.
            if (contacts < 2 || highest - lowest > 0.3f) { reason = "gear patch " + foot.Name + " lacks continuous support"; return false; }
            SupportHeights[index] = highest;
            var anchorLow = (rotation * anchor).y;
            // The anchor's rotated Y is negative, so subtracting it gives the deck height that
            // puts this foot on its highest hit: ground at 10.0 and depth 1.2 give 11.2.
            heights[index] = highest - anchorLow;
            // The deck is the largest of these heights, so the foot on the highest ground decides
            // it and no foot is pushed into the terrain.
            deck = Mathf.Max(deck, heights[index]);
            debug += (index == 0 ? "" : " ") + foot.Name + " " + highest.ToString("0.00");
        }
        origin.y = deck;
        var contactSet = new List<int>();
        for (var index = 0; index < feet.Length; index++)
            if (deck - heights[index] <= 0.2f) contactSet.Add(index);
        Vector2 feetCentroid = Vector2.zero;
        foreach (var foot in feet) feetCentroid += new Vector2(foot.X, foot.Z);
        feetCentroid /= feet.Length;
        // Three or more touching feet are enough. One touching foot is never stable.
        var stable = contactSet.Count >= 3;
        if (contactSet.Count == 2)
        {
            var offsetA = new Vector2(feet[contactSet[0]].X, feet[contactSet[0]].Z) - feetCentroid;
            var offsetB = new Vector2(feet[contactSet[1]].X, feet[contactSet[1]].Z) - feetCentroid;
            var gap = (offsetB - offsetA).magnitude;
            // Two feet are stable only if they lie on opposite sides of the foot centroid, more
            // than 4 m apart, and the line through them passes within 1.5 m of the centroid. For
            // example, A=(-3,0) and B=(3,0.5) give a dot product of -9, a gap of 6.02 and a
            // distance of 1.5/6.02=0.25, so they are stable.
            stable = Vector2.Dot(offsetA, offsetB) < 0f && gap > 4f &&
                     Mathf.Abs(offsetA.x * offsetB.y - offsetA.y * offsetB.x) / gap <= 1.5f;
        }
        LastSupportDetail = debug + "] contacts=" + contactSet.Count + " deck=" + origin.y.ToString("0.00");
        // This exact wording is what TryBankedRotation checks for before it attempts a banked
        // pose.
        if (!stable) { reason = "gear feet spread leaves unstable contacts"; return false; }
        // The clearance checks run only after support passes, at the deck height just found.
        return ClearUsableVolume(origin, rotation, mask, ignoreRoot, footToDeck, out reason, attachedCargo);
    }

    /// <summary>
    /// Computes the range of deck heights allowed by each foot's ground, into LastCornerDeckLow and
    /// LastCornerDeckHigh. Only a missing floor refuses; slope and spread are not checked here.
    /// </summary>
    internal static bool TryCornerSupport(Vector3 candidate, Quaternion rotation, int mask,
        float footToDeck, out string reason)
    {
        var feet = BlacksiteLandingGearPolicy.Feet;
        var low = float.NegativeInfinity;
        var high = float.NegativeInfinity;
        for (var index = 0; index < feet.Length; index++)
        {
            var anchor = new Vector3(feet[index].X, -BlacksiteLandingGearPolicy.FootDepths[index], feet[index].Z);
            var contacts = 0;
            var probes = 0;
            var patchLow = float.PositiveInfinity;
            var patchHigh = float.NegativeInfinity;
            // The loop stops at two hits or two misses. So a foot that passes always has exactly
            // two hits, and patchLow and patchHigh are finite.
            for (var patch = 0; patch < PatchOffsets.Length && probes < 2 && contacts < 2; patch++)
            {
                var top = candidate + rotation * (anchor + PatchOffsets[patch]);
                top.y = candidate.y;
                LastSupportRays++;
                LastTotalSupportRays++;
                if (!ProbeSupportGround(top, footToDeck, mask, null, out var probeHit))
                {
                    probes++;
                    continue;
                }
                contacts++;
                patchLow = Mathf.Min(patchLow, probeHit.point.y);
                patchHigh = Mathf.Max(patchHigh, probeHit.point.y);
            }
            // Two misses out of at most three probes mean the foot has no ground.
            if (probes >= 2) { reason = "corner rays find no ground"; return false; }
            // anchorLow is the foot's depth below the origin. Adding it to a ground height gives
            // the deck height for that foot; the highest end gets 0.3 m of slack.
            var anchorLow = -(rotation * anchor).y;
            low = Mathf.Max(low, patchLow + anchorLow);
            high = Mathf.Max(high, patchHigh + 0.3f + anchorLow);
        }
        LastCornerDeckLow = low;
        LastCornerDeckHigh = high;
        reason = null;
        return true;
    }

    /// <summary>
    /// With decks in [low, high], the cabin always covers [high+CabinFloor, low+HullTop]. For
    /// example, low 10 and high 10.5 give the band 10.54 to 15.96. Anything in that band blocks
    /// every possible deck, so this returns true.
    /// </summary>
    internal static bool CabinBlockedAtEveryDeck(Vector3 candidate, Quaternion rotation, int mask, out string reason)
    {
        reason = null;
        var floor = LastCornerDeckHigh + CabinFloor;
        var ceiling = LastCornerDeckLow + HullTop;
        // The band is empty when high minus low reaches HullTop minus CabinFloor, 5.92 m.
        if (ceiling <= floor) return false; // no deck band to be blocked at
        var center = new Vector3(candidate.x, (floor + ceiling) * 0.5f, candidate.z) + rotation * new Vector3(0f, 0f, CabinZ);
        var extents = new Vector3(CabinHalfWidth, (ceiling - floor) * 0.5f, CabinHalfLength);
        return !ClearOverlaps(Physics.OverlapBoxNonAlloc(center, extents, Overlaps, rotation, mask,
            QueryTriggerInteraction.Ignore), null, null, "cabin volume", out reason);
    }

    /// <summary>
    /// Collects a world-space axis-aligned box for each active carving NavMeshObstacle, skipping
    /// those under the ship's own navigation root, labelled parent/name for messages.
    /// </summary>
    internal static (Bounds bounds, string name)[] WorldCarvers()
    {
        using var measured = new MoonContractTimingScope("Blacksite.Landing.NavMeshObstacleSweep");
        var carvers = new List<(Bounds, string)>();
        foreach (var obstacle in UnityEngine.Object.FindObjectsOfType<NavMeshObstacle>())
        {
            if (!obstacle.carving || !obstacle.isActiveAndEnabled) continue;
            if (obstacle.GetComponentInParent<BlacksiteShipNavigationRoot>() != null) continue;
            var bounds = new Bounds(obstacle.transform.TransformPoint(obstacle.center), Vector3.zero);
            for (var corner = 0; corner < 8; corner++)
            {
                // Bits 0, 1 and 2 of corner choose the sign on X, Y and Z, so the eight values
                // give the eight box corners, each transformed to world space.
                var sign = new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f);
                bounds.Encapsulate(obstacle.transform.TransformPoint(obstacle.center +
                    Vector3.Scale(obstacle.size * 0.5f, sign)));
            }
            carvers.Add((bounds, (obstacle.transform.parent != null ? obstacle.transform.parent.name + "/" : "") + obstacle.name));
        }
        return carvers.ToArray();
    }

    /// <summary>
    /// Returns true at the first carver that reaches into the ship's deck volume, naming it in
    /// reason.
    /// </summary>
    internal static bool DeckCarved(Vector3 origin, Quaternion rotation, (Bounds bounds, string name)[] carvers, out string reason)
    {
        reason = null;
        var inverse = Quaternion.Inverse(rotation);
        foreach (var carver in carvers)
        {
            var local = inverse * (carver.bounds.center - origin);
            // The carver centre is moved into ship-local axes, but its extents stay world-aligned.
            // The vertical test checks overlap with -0.23 to HullTop; the horizontal test passes
            // the larger of the X and Z half-sizes as a radius.
            var reaches = local.y + carver.bounds.extents.y > -0.23f && local.y - carver.bounds.extents.y < HullTop &&
                Hull.InsideFootprint(local, Mathf.Max(carver.bounds.extents.x, carver.bounds.extents.z));
            if (reaches) { reason = "world carver on the deck at " + carver.name; return true; }
        }
        return false;
    }

    /// <summary>
    /// Tries a level pose at the given yaw, then at most one banked pose. LastPoseCount records how
    /// many poses were tried.
    /// </summary>
    internal static bool TryGroundPlacement(Vector3 candidate, Quaternion yaw, int mask, float footToDeck,
        out Vector3 origin, out Quaternion rotation, out string reason, Transform ignoreRoot = null)
    {
        LastPoseCount = 1;
        // Reset here, so the total ray count covers both poses of this placement.
        LastTotalSupportRays = 0;
        rotation = yaw;
        if (TrySupport(candidate, rotation, mask, footToDeck, out origin, out reason, ignoreRoot)) return true;
        // Bank into the plane the foot contacts span, but only when the level
        // pose was refused for an unstable spread; the banked pose must then
        // pass every check a level pose passes.
        if (!TryBankedRotation(yaw, reason, out rotation)) return false;
        LastPoseCount = 2;
        if (!TrySupport(candidate, rotation, mask, footToDeck, out origin, out reason, ignoreRoot)) return false;
        LastSupportDetail += " tilt=" + Vector3.Angle(Vector3.up, rotation * Vector3.up).ToString("0.0");
        return true;
    }

    /// <summary>
    /// Fits a least-squares plane to each foot's ground height plus foot depth over the feet's
    /// local X/Z, and tilts the yaw toward that plane's normal.
    /// </summary>
    internal static bool TryBankedRotation(Quaternion yaw, string levelReason, out Quaternion rotation)
    {
        rotation = yaw;
        // Any other refusal, such as a missing patch or a blocked volume, gets no banked retry.
        // Only the spread refusal comes after SupportHeights is fully written.
        if (levelReason == null || !levelReason.StartsWith("gear feet spread")) return false;
        var feet = BlacksiteLandingGearPolicy.Feet;
        float x0 = 0f, z0 = 0f, w0 = 0f;
        for (var index = 0; index < feet.Length; index++)
        {
            x0 += feet[index].X; z0 += feet[index].Z;
            // w is the deck height each foot would need if the pose were level.
            w0 += SupportHeights[index] + BlacksiteLandingGearPolicy.FootDepths[index];
        }
        x0 /= feet.Length; z0 /= feet.Length; w0 /= feet.Length;
        float sxx = 0f, szz = 0f, sxz = 0f, sxw = 0f, szw = 0f;
        for (var index = 0; index < feet.Length; index++)
        {
            var x = feet[index].X - x0;
            var z = feet[index].Z - z0;
            var w = SupportHeights[index] + BlacksiteLandingGearPolicy.FootDepths[index] - w0;
            sxx += x * x; szz += z * z; sxz += x * z; sxw += x * w; szw += z * w;
        }
        // The determinant comes from the 2x2 normal equations; it is near zero when the feet lie
        // almost on a line and the slope cannot be solved.
        var determinant = sxx * szz - sxz * sxz;
        if (Mathf.Abs(determinant) < 0.001f) return false;
        var slopeX = (sxw * szz - szw * sxz) / determinant;
        var slopeZ = (szw * sxx - sxw * sxz) / determinant;
        // The plane w = w0 + slopeX*x + slopeZ*z has normal (-slopeX, 1, -slopeZ); a slope of 0.1
        // along X leans the normal about 5.7 degrees.
        var normal = new Vector3(-slopeX, 1f, -slopeZ).normalized;
        // The tilt is capped at 8 degrees so the banked pose stays within TrySupport's tilt limit.
        // It is applied after the yaw, so it leans in the ship's own frame.
        rotation = yaw * Quaternion.RotateTowards(Quaternion.identity, Quaternion.FromToRotation(Vector3.up, normal), 8f);
        return true;
    }

    private static bool ProbeSupportGround(Vector3 expected, float depth, int mask, Transform ignoreRoot, out RaycastHit ground)
    {
        // The ray starts 1 m above the expected point and reaches depth+1 m below it. A saturated
        // query (-1) counts as no ground.
        return NearestDown(expected + Vector3.up, depth + 2f, mask, ignoreRoot, out ground) > 0;
    }

    /// <summary>
    /// Three tests in order: the cabin box, a hull band on each side, then a downward ray at each
    /// lower-hull sample. Hits under ignoreRoot or attachedCargo are skipped throughout.
    /// </summary>
    internal static bool ClearUsableVolume(Vector3 origin, Quaternion rotation, int mask, Transform ignoreRoot,
        float footToDeck, out string reason, Transform attachedCargo = null)
    {
        const float doorFloor = -0.23f;
        // Centre Y 3 with half-height 2.96 spans 0.04 to 5.96, CabinFloor to HullTop above the
        // deck.
        var overlaps = Physics.OverlapBoxNonAlloc(origin + rotation * new Vector3(0f, 3f, CabinZ),
            new Vector3(CabinHalfWidth, 2.96f, CabinHalfLength), Overlaps, rotation, mask, QueryTriggerInteraction.Ignore);
        if (!ClearOverlaps(overlaps, ignoreRoot, attachedCargo, "cabin volume", out reason)) return false;
        const float bandTop = HullTop, bandBottom = doorFloor;
        var bandCenterY = (bandTop + bandBottom) * 0.5f;
        // Each band is 1.6 m wide and runs from the door floor at -0.23 m to HullTop, so its
        // centre is at 2.865 m with a half-height of 3.095 m.
        var bandExtents = new Vector3(0.8f, (bandTop - bandBottom) * 0.5f, CabinHalfLength);
        for (var side = -1; side <= 1; side += 2)
        {
            // side = -1 and +1 put the band centres at local X = ±4.2, flush against the cabin's
            // 3.4 m half-width.
            var bandOverlaps = Physics.OverlapBoxNonAlloc(origin + rotation * new Vector3(side * (CabinHalfWidth + bandExtents.x), bandCenterY, CabinZ),
                bandExtents, Overlaps, rotation, mask, QueryTriggerInteraction.Ignore);
            if (!ClearOverlaps(bandOverlaps, ignoreRoot, attachedCargo, "hull volume", out reason)) return false;
        }
        if (LowerHullSamples != null) foreach (var sample in LowerHullSamples)
        {
            var lowerHull = origin + rotation * sample;
            // The ray starts at least 2 m above the deck and ends 1 m below the sample. A sample
            // at deck height 0.5 therefore casts from 2.0 down 2.5 m.
            var queryStart = new Vector3(lowerHull.x, Mathf.Max(lowerHull.y + 0.1f, origin.y + 2f), lowerHull.z);
            LastHullQueries++;
            var hits = Physics.RaycastNonAlloc(queryStart, Vector3.down, GroundHits, Mathf.Max(0.2f, queryStart.y - lowerHull.y + 1f), mask, QueryTriggerInteraction.Ignore);
            // A saturated hull ray refuses the pose, because more hits may have been cut off.
            if (hits == GroundHits.Length) { reason = "hull clearance query saturated"; return false; }
            for (var index = 0; index < hits; index++)
            {
                if (ignoreRoot != null && GroundHits[index].transform.IsChildOf(ignoreRoot)) continue;
                if (attachedCargo != null && GroundHits[index].transform.IsChildOf(attachedCargo)) continue;
                // Ground more than 5 cm above a hull sample means the terrain would cut into the
                // hull at that point.
                if (GroundHits[index].point.y > lowerHull.y + 0.05f) { reason = "terrain penetrates measured lower hull at " + sample; return false; }
            }
        }
        reason = null;
        return true;
    }

    /// <summary>
    /// Reads the shared Overlaps buffer, so it must run right after the overlap query whose count
    /// it receives.
    /// </summary>
    private static bool ClearOverlaps(int count, Transform ignoreRoot, Transform attachedCargo, string volume, out string reason)
    {
        // 128 results means the buffer was full, so the volume is refused rather than trusting a
        // partial list.
        if (count == Overlaps.Length) { reason = volume + " clearance query saturated"; return false; }
        for (var index = 0; index < count; index++)
        {
            var collider = Overlaps[index];
            if (collider == null) continue;
            if (ignoreRoot != null && collider.transform.IsChildOf(ignoreRoot)) continue;
            if (attachedCargo != null && collider.transform.IsChildOf(attachedCargo)) continue;
            reason = volume + " intersects " + collider.name;
            return false;
        }
        reason = null;
        return true;
    }

    /// <summary>
    /// Searches a window from tolerance above to tolerance below the expected point and keeps the
    /// nearest hit not under ignoreRoot.
    /// </summary>
    internal static bool ProbeGround(Vector3 expected, float tolerance, int mask, Transform ignoreRoot, out RaycastHit ground, out string reason)
    {
        var top = expected + Vector3.up * tolerance;
        var hits = NearestDown(top, tolerance * 2f, mask, ignoreRoot, out ground);
        // The reason tells a saturated buffer apart from an empty window.
        reason = hits > 0 ? null : hits < 0 ? "ground query saturated" : "no ground within vertical probe window";
        return hits > 0;
    }

    /// <summary>
    /// Returns -1 when the buffer is full, 1 when a hit not under ignoreRoot exists (put in
    /// ground), and 0 otherwise.
    /// </summary>
    private static int NearestDown(Vector3 top, float length, int mask, Transform ignoreRoot, out RaycastHit ground)
    {
        ground = default;
        var best = float.PositiveInfinity;
        var count = Physics.RaycastNonAlloc(top, Vector3.down, GroundHits, length, mask, QueryTriggerInteraction.Ignore);
        if (count == GroundHits.Length) return -1;
        for (var index = 0; index < count; index++)
        {
            if (ignoreRoot != null && GroundHits[index].transform.IsChildOf(ignoreRoot)) continue;
            if (GroundHits[index].distance < best) { best = GroundHits[index].distance; ground = GroundHits[index]; }
        }
        return best < float.PositiveInfinity ? 1 : 0;
    }

    /// <summary>
    /// Tries TrySupportingGround first. The fallback is an 8 cm sphere cast over the same
    /// ±tolerance window, which accepts slopes with normal.y above 0.56 and rejects ship parts
    /// under ignoreRoot.
    /// </summary>
    internal static bool Ground(Vector3 expected, float tolerance, int mask, Transform ignoreRoot, out RaycastHit ground)
    {
        if (BlacksitePhysicalStep.TrySupportingGround(expected + Vector3.up * tolerance, expected.y, mask, out ground, out var _, tolerance * 2f, tolerance, ignoreRoot))
            return true;
        return Physics.SphereCast(expected + Vector3.up * tolerance, 0.08f, Vector3.down, out ground,
                tolerance * 2f, mask, QueryTriggerInteraction.Ignore) &&
            ground.normal.y > 0.56f &&
            (ignoreRoot == null || !ground.transform.IsChildOf(ignoreRoot));
    }

    /// <summary>
    /// Succeeds when the floor has matching navigation, but returns the physical floor point, not
    /// the NavMesh position.
    /// </summary>
    internal static bool TryFloorNav(Vector3 point, int mask, out Vector3 nav, float tolerance = 0.3f)
    {
        nav = point;
        if (!Ground(point, tolerance, mask, null, out var floor)) return false;
        if (!TryNavSample(floor, out var sample)) return false;
        nav = floor.point;
        return true;
    }

    /// <summary>
    /// Like TryFloorNav, but returns the NavMesh position. groundNavTolerance limits how far
    /// navigation may sit from ground outside the ship.
    /// </summary>
    internal static bool TryNavPoint(Vector3 point, int mask, out Vector3 nav, float tolerance = 0.3f, float groundNavTolerance = 0.25f)
    {
        nav = point;
        if (!Ground(point, tolerance, mask, null, out var floor)) return false;
        if (!TryNavSample(floor, out var sample, groundNavTolerance)) return false;
        nav = sample;
        return true;
    }

    private static bool TryNavSample(RaycastHit floor, out Vector3 sample, float groundNavTolerance = 0.25f)
    {
        sample = floor.point;
        if (BlacksiteShipNavigation.IsShipFloor(floor.collider))
        {
            // Ship floors sample only area mask 8 within 0.4 m and need the NavMesh within 0.15 m
            // of the floor height.
            if (!NavMesh.SamplePosition(floor.point, out var ship, 0.4f, 8) ||
                Mathf.Abs(ship.position.y - floor.point.y) > 0.15f) return false;
            sample = ship.position;
            return true;
        }
        return TryMoonNav(floor.point, groundNavTolerance, out sample);
    }

    /// <summary>
    /// Samples all areas within 1 m but accepts only results within tolerance, 0.25 m by default.
    /// </summary>
    private static bool TryMoonNav(Vector3 floor, float tolerance, out Vector3 sample)
    {
        sample = floor;
        if (!NavMesh.SamplePosition(floor, out var nav, 1f, -1) || nav.distance > tolerance) return false;
        sample = nav.position;
        return true;
    }

    /// <summary>
    /// Tries four ways in order and returns the first that works: nav directly at the physical door
    /// floor, a NavMesh sample near the entrance backed by floor, then ring candidates that must
    /// also pass a walked tail and the optional reachability test. Failures return the door itself
    /// with a detailed verdict.
    /// </summary>
    internal static BlacksiteEntranceApproach ResolveEntranceApproach(Vector3 entrance, int mask, Func<Predicate<Vector3>> reachability = null)
    {
        using var measured = new MoonContractTimingScope("Blacksite.Landing.EntranceNav");
        var door = entrance;
        var doorFloor = "none";
        // The door position is the ground under the entrance when found; otherwise it stays at the
        // raw entrance point.
        if (Ground(entrance, 1.5f, mask, null, out var strictCast))
        {
            door = strictCast.point;
            doorFloor = DescribeCollider(strictCast.collider);
        }
        if (TryNavPoint(entrance, mask, out var bufferOwnedFunction, 1.5f, 0.25f))
        {
            return new BlacksiteEntranceApproach(entrance, door, bufferOwnedFunction,
                doorFloor, true, false, "physical floor matched");
        }
        // The sampled point must have ground within 0.6 m and lie within 0.35 m of that ground's
        // height.
        if (NavMesh.SamplePosition(entrance, out var nav, 1.5f, -1) &&
            Ground(nav.position, 0.6f, mask, null, out var immediate) &&
            Mathf.Abs(immediate.point.y - nav.position.y) < 0.35f)
        {
            return new BlacksiteEntranceApproach(entrance, door, nav.position, doorFloor, true, false,
                $"navigation sampled {Vector3.Distance(entrance, nav.position):0.00}m from the entrance point");
        }

        // Search rings around the door for navigation, nearest first.
        const float searchRadius = 3f;
        // Rings sit 0.75 m apart, at 0.75, 1.5, 2.25 and 3 m, and each ring sample may move up to
        // 0.75 m when snapped to the NavMesh.
        var resolutionDelta = searchRadius / ApproachRings;
        var candidates = new List<Vector3>();
        var originProbeAccepted = NavMesh.SamplePosition(door, out var originNav, searchRadius, -1);
        if (originProbeAccepted) AddApproachCandidate(candidates, originNav.position, door, searchRadius);
        for (var ring = 1; ring <= ApproachRings; ring++)
        for (var heading = 0; heading < ApproachHeadings; heading++)
        {
            var angle = heading * Mathf.PI * 2f / ApproachHeadings;
            // Heading 3 on ring 2 is 90 degrees, giving door + (0, 0, 1.5).
            var point = door + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (ring * resolutionDelta);
            if (NavMesh.SamplePosition(point, out var sampled, resolutionDelta, -1))
                AddApproachCandidate(candidates, sampled.position, door, searchRadius);
        }
        // Added to both failure verdicts, so a refusal shows the door collider and the offset to
        // the nearest navigation.
        var failedCastNote = $"; door floor={doorFloor}, nearestNavDelta={(originProbeAccepted ? (originNav.position - door).ToString("F2") : "none within " + searchRadius.ToString("0.0") + "m")}";
        if (candidates.Count == 0)
            return new BlacksiteEntranceApproach(entrance, door, door, doorFloor, false, false, $"no nav in bound: no navigation within {searchRadius:0.0}m of the door{failedCastNote}");
        // Nearest first by horizontal distance, so the first candidate to pass all checks is the
        // one closest to the door.
        candidates.Sort((a, b) => Flat(a - door).CompareTo(Flat(b - door)));
        var actor = Steps.ProbeTransform;
        string broadCorridor = null;
        var floorRefusals = 0;
        var tailRefusals = 0;
        var disconnected = 0;
        Predicate<Vector3> canReachEntrance = null;
        var reachabilityFunctionValidated = false;
        foreach (var candidate in candidates)
        {
            var distance = Flat(candidate - door);
            // Same floor test as the earlier sampled case: ground within 0.6 m, with a height
            // difference under 0.35 m.
            if (!Ground(candidate, 0.6f, mask, null, out var arrival) || Mathf.Abs(arrival.point.y - candidate.y) >= 0.35f)
            {
                floorRefusals++;
                var reason = $"floor without support: navigation {distance:0.00}m from the door at {candidate:F2} has no physical floor within 0.35m";
                if (broadCorridor == null) broadCorridor = reason;
                continue;
            }

            if (!TryDoorwayTail(actor, arrival.point, entrance, door, mask, out var walked, out var tailReason))
            {
                tailRefusals++;
                if (broadCorridor == null) broadCorridor = tailReason;
                continue;
            }

            // The factory is called at most once, even if it returns null, so an expensive start
            // lookup is not repeated for each candidate.
            if (!reachabilityFunctionValidated)
            {
                // Built lazily, only once a candidate has passed the floor and tail checks.
                canReachEntrance = reachability != null ? reachability() : null;
                reachabilityFunctionValidated = true;
            }
            if (canReachEntrance != null && !canReachEntrance(candidate))
            {
                disconnected++;
                if (broadCorridor == null) broadCorridor = $"disconnected component: navigation {distance:0.00}m from the door at {candidate:F2} has no complete path from the caller's navigation";
                continue;
            }

            return new BlacksiteEntranceApproach(entrance, door, candidate, doorFloor, true, true,
                $"bound navigation {distance:0.00}m from the door (search bound {searchRadius:0.0}m); " +
                (walked > 0 ? $"physical tail of {walked:0.00}m proven to within {1.9f:0.0}m of the door" : $"already inside the {1.9f:0.0}m arrival range, no tail to walk"));
        }

        return new BlacksiteEntranceApproach(entrance, door, door, doorFloor, false, false,
            broadCorridor + $" (nearest of {candidates.Count} candidates within {searchRadius:0.0}m: {floorRefusals} floor without support, {tailRefusals} physical tail refused, {disconnected} disconnected)" + failedCastNote);
    }

    /// <summary>
    /// Keeps only points within the search radius horizontally, and drops any within 0.5 m of one
    /// already kept.
    /// </summary>
    private static void AddApproachCandidate(List<Vector3> candidates, Vector3 nav, Vector3 door, float searchRadius)
    {
        if (Flat(nav - door) > searchRadius) return;
        foreach (var existing in candidates) if ((existing - nav).sqrMagnitude < 0.25f) return;
        candidates.Add(nav);
    }

    private static float Flat(Vector3 delta) => new Vector2(delta.x, delta.z).magnitude;
    /// <summary>
    /// Arrival means within 1.9 m horizontally and 1.25 m vertically of the entrance.
    /// </summary>
    private static bool AtEntrance(Vector3 point, Vector3 entrance)
        => Flat(point - entrance) <= 1.9f && Mathf.Abs(point.y - entrance.y) <= 1.25f;

    /// <summary>
    /// Walks from a candidate toward the door in 0.15 m samples until AtEntrance holds. walked is
    /// the path length actually stepped.
    /// </summary>
    private static bool TryDoorwayTail(Transform actor, Vector3 from, Vector3 entrance, Vector3 door, int mask,
        out float walked, out string refusal)
    {
        walked = 0f;
        refusal = null;
        if (!Steps.CanOccupy(actor, from, mask, out var start, null)) { refusal = "physical tail blocked by " + DescribeCollider(start) + " at its start " + from.ToString("F2"); return false; }
        var cursor = from;
        const float step = 0.15f;
        // The sample count is fixed from the straight distance to the door; 1.2 m gives 8. If
        // arrival has not happened after that many samples, the tail fails.
        var steps = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(from, door) / step));
        for (var index = 1; !AtEntrance(cursor, entrance); index++)
        {
            if (index > steps) { refusal = $"physical tail ends {Flat(cursor - entrance):0.00}m from the entrance at {cursor:F2}"; return false; }
            var expected = Vector3.Lerp(from, door, index / (float)steps);
            // Each target keeps the current height, so Ground looks for floor within 0.6 m of
            // where the actor stands, not on the straight line's slope.
            expected.y = cursor.y;
            var refused = WalkSample(actor, cursor, expected, mask, null, out var floor, out var blocker);
            if (refused != WalkRefusal.None) { refusal = TailRefusal(refused, expected, cursor, floor, blocker); return false; }
            walked += Vector3.Distance(cursor, floor.point);
            cursor = floor.point;
        }
        return true;
    }

    /// <summary>
    /// Checks in order: ground within 0.6 m, a rise or drop of at most 0.32 m from the previous
    /// foothold, the forbidden footprint, then a clear segment. The first failure decides the
    /// refusal.
    /// </summary>
    private static WalkRefusal WalkSample(Transform actor, Vector3 previous, Vector3 expected, int mask,
        Predicate<Vector3> forbidden, out RaycastHit floor, out Collider blocker)
    {
        blocker = null;
        if (!Ground(expected, 0.6f, mask, null, out floor)) return WalkRefusal.Unsupported;
        if (Mathf.Abs(floor.point.y - previous.y) > 0.32f) return WalkRefusal.StepTooHigh;
        if (forbidden != null && forbidden(floor.point)) return WalkRefusal.Footprint;
        if (!Steps.ClearSegment(actor, previous, floor.point, mask, null, out blocker)) return WalkRefusal.Blocked;
        return WalkRefusal.None;
    }

    // Both the per-step tail walk and a route's tail walk delegate here, so
    // their refusal messages can never diverge.
    private static string TailRefusal(WalkRefusal refusal, Vector3 expected, Vector3 previous, RaycastHit floor, Collider blocker)
    {
        switch (refusal)
        {
            case WalkRefusal.StepTooHigh: return "physical tail blocked by " + DescribeCollider(floor.collider) + $": a {floor.point.y - previous.y:0.00}m step, over the 0.32m limit, at {floor.point:F2}";
            case WalkRefusal.Footprint: return "physical tail enters planned ship footprint at " + floor.point.ToString("F2");
            case WalkRefusal.Blocked: return "physical tail blocked by " + DescribeCollider(blocker) + " at " + floor.point.ToString("F2");
            default: return "physical tail unsupported: no walkable floor at " + expected.ToString("F2");
        }
    }

    /// <summary>
    /// Builds a label from up to three parent names (prefixed with "..." when deeper), the layer
    /// number and name, and a terrain flag. A null collider is reported as a saturated query.
    /// </summary>
    internal static string DescribeCollider(Collider collider)
    {
        if (collider == null) return "saturated query";
        var name = collider.name;
        var up = collider.transform.parent;
        for (var level = 0; up != null && level < 3; level++, up = up.parent) name = up.name + "/" + name;
        if (up != null) name = ".../" + name;
        var depth = collider.gameObject.layer;
        var layer = LayerMask.LayerToName(depth);
        return name + " (layer " + depth + (string.IsNullOrEmpty(layer) ? "" : " " + layer) + (collider is TerrainCollider ? ", terrain" : "") + ")";
    }

    /// <summary>
    /// Returns null when the start has no floor-backed navigation within 0.6 m. Otherwise the
    /// predicate tests a connected path to each point and reuses one NavMeshPath across calls.
    /// </summary>
    internal static Predicate<Vector3> ReachableFrom(Vector3 from, int mask, int areaMask = -1)
    {
        if (!TryNavPoint(from, mask, out var start, 0.6f, 0.6f)) return null;
        var path = new NavMeshPath();
        return nav => TryConnectedPath(from, start, nav, nav, mask, path, areaMask);
    }

    /// <summary>
    /// Keeps only nodes with ground within 4 m and navigation near it, sorted by horizontal
    /// distance from the entrance. The predicate accepts a point as soon as any vetted node reaches
    /// it, trying the nearest first.
    /// </summary>
    internal static Predicate<Vector3> OutsideReach(Vector3[] nodes, Vector3 entrance, int mask)
    {
        if (nodes == null || nodes.Length == 0) return null;
        var vetted = new List<KeyValuePair<float, Vector3>>(nodes.Length);
        foreach (var point in nodes)
        {
            if (!ProbeGround(point, 4f, mask, null, out var floor, out _)) continue;
            if (!TryNavPoint(floor.point, mask, out var outer, 0.6f, 0.25f)) continue;
            vetted.Add(new KeyValuePair<float, Vector3>(Vector3.ProjectOnPlane(outer - entrance, Vector3.up).sqrMagnitude, outer));
        }
        if (vetted.Count == 0) return null;
        vetted.Sort((a, b) => a.Key.CompareTo(b.Key));
        var traveller = BlacksiteTraveller.Soldier(true);
        return point =>
        {
            foreach (var exit in vetted)
                if (BlacksiteReachability.Walk(in traveller, exit.Value, point).Reachable) return true;
            return false;
        };
    }

    /// <summary>
    /// Builds diagnostic text only: the ground collider, whether it is ship floor, and the offset
    /// to navigation within 3 m.
    /// </summary>
    private static string DescribeEndpoint(Vector3 point, int mask, float tolerance)
    {
        if (!Ground(point, tolerance, mask, null, out var floor)) return "point=" + point.ToString("F3") + ", no physical ground";
        var ship = BlacksiteShipNavigation.IsShipFloor(floor.collider);
        var areaMask = ship ? 8 : NavMesh.AllAreas;
        var probeRadius = 3f;
        var found = NavMesh.SamplePosition(floor.point, out var nav, probeRadius, areaMask);
        return "point=" + point.ToString("F3") + ", floor=" + DescribeCollider(floor.collider) + ", ship=" + ship + ", nearestNavDelta=" + (found ? (nav.position - floor.point).ToString("F3") : "none within " + probeRadius.ToString("0.0") + "m");
    }

    /// <summary>
    /// Finds navigation 0.3 m above the floor within 0.6 m, within 0.35 m of the floor height. Ship
    /// floors are limited to area 8. This can find a second NavMesh layer over the same spot.
    /// </summary>
    private static bool TryUpperNav(Vector3 point, int mask, out Vector3 nav)
    {
        nav = point;
        if (!Ground(point, 1.5f, mask, null, out var floor)) return false;
        var areaMask = BlacksiteShipNavigation.IsShipFloor(floor.collider) ? 8 : -1;
        if (!NavMesh.SamplePosition(floor.point + Vector3.up * 0.3f, out var upper, 0.6f, areaMask) || Mathf.Abs(upper.position.y - floor.point.y) > 0.35f) return false;
        nav = upper.position;
        return true;
    }

    /// <summary>
    /// Tries the direct start-to-end walk first, then replaces the start, the end, or both with
    /// their upper-layer nav points. A replacement counts only if it differs from the original by
    /// more than 1 cm.
    /// </summary>
    internal static bool TryConnectedPath(Vector3 from, Vector3 start, Vector3 to, Vector3 end, int mask, NavMeshPath path, int areaMask = -1)
    {
        var traveller = BlacksiteTraveller.Soldier(true, areaMask);
        if (BlacksiteReachability.Walk(in traveller, start, end, path).Reachable) return true;
        var upperFrom = TryUpperNav(from, mask, out var lower) && (lower - start).sqrMagnitude > 0.0001f;
        var upperTo = TryUpperNav(to, mask, out var ladder) && (ladder - end).sqrMagnitude > 0.0001f;
        if (upperFrom && BlacksiteReachability.Walk(in traveller, lower, end, path).Reachable) return true;
        if (upperTo && BlacksiteReachability.Walk(in traveller, start, ladder, path).Reachable) return true;
        return upperFrom && upperTo && BlacksiteReachability.Walk(in traveller, lower, ladder, path).Reachable;
    }

    /// <summary>
    /// Runs a whole RouteCheck in one call by looping Advance until it completes; the reachability
    /// factory is used only when ResolveEntranceApproach needs it.
    /// </summary>
    internal static bool MoonRoute(Vector3 from, Vector3 entrance, int mask, out string reason)
    {
        var approach = ResolveEntranceApproach(entrance, mask, () => ReachableFrom(from, mask));
        var route = new RouteCheck(Steps.ProbeTransform, from, approach, mask);
        while (!route.Complete) route.Advance();
        reason = route.Reason;
        return route.Success;
    }

    /// <summary>
    /// groundOnly passes areaMask -9, which is every area bit except 8, the mask used for ship
    /// floors here.
    /// </summary>
    internal static bool WalkRoute(Transform actor, Vector3 from, Vector3 to, int mask, out Vector3[] corners, out string reason, bool groundOnly = false)
    {
        var route = new RouteCheck(actor, from, to, mask, forbidden: null, physicalCorners: null, areaMask: groundOnly ? -9 : -1);
        while (!route.Complete) route.Advance();
        corners = route.Corners;
        reason = route.Reason;
        return route.Success;
    }

    /// <summary>
    /// Walks a given corner list in one call, with the same 0.15 m sampling and refusals as
    /// RouteCheck, but with no footprint test, ladders, or distance limit.
    /// </summary>
    internal static bool WalkCorners(Transform actor, Vector3[] corners, int mask, out string reason)
    {
        reason = "empty walking route";
        if (corners == null || corners.Length == 0) return false;
        if (!Ground(corners[0], 0.6f, mask, null, out var floor)) { reason = "unsupported route start"; return false; }
        var previous = floor.point;
        var samples = 0;
        if (!Steps.CanOccupy(actor, previous, mask, null)) { reason = "blocked route start"; return false; }
        for (var corner = 1; corner < corners.Length; corner++)
        {
            var begin = previous;
            var target = corners[corner];
            var steps = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(begin, target) / 0.15f));
            for (var index = 1; index <= steps; index++)
            {
                // 2700 samples of 0.15 m is about 400 m of route.
                if (++samples > 2700) { reason = "walking route exceeds 400m validation budget"; return false; }
                var expected = Vector3.Lerp(begin, target, index / (float)steps);
                expected.y = previous.y;
                var refused = WalkSample(actor, previous, expected, mask, null, out floor, out var blocker);
                if (refused != WalkRefusal.None)
                {
                    reason = refused == WalkRefusal.Blocked ? "physical route blocked by " + (blocker != null ? blocker.name : "saturated query") : "unsupported route or step above 0.32m";
                    return false;
                }
                previous = floor.point;
            }
        }
        reason = null;
        return true;
    }

    /// <summary>
    /// Checks a route step by step so the work can be spread over frames. Build it, then call
    /// Advance until Complete is set, then read Success and Reason. The constructor already sets
    /// Complete when it fails.
    /// </summary>
    internal sealed class RouteCheck
    {
        internal bool Complete, Success;
        internal string Reason;
        internal Vector3[] Corners;
        private Vector3 _previous, _begin;
        private int _corner = 1, _step, _steps, _samples;
        private readonly Transform _actor;
        private readonly int _mask;
        private readonly float _physicalDistance;
        private readonly bool _allowWorldLadders;
        private readonly bool _followed;
        private readonly float _navTolerance;
        private readonly BlacksiteEntranceApproach _entrance;
        private Vector3 _tailBegin;
        private int _tailStep, _tailSteps;
        private readonly Predicate<Vector3> _forbidden;
        private float _walked;
        internal Vector3 EndPosition => _previous;
        internal float WalkedMetres => _walked;
        internal readonly List<Vector3> Samples = new List<Vector3>();

        /// <summary>
        /// A fixed destination; physicalDistance stops the walk early once that many metres are
        /// covered.
        /// </summary>
        internal RouteCheck(Transform actor, Vector3 from, Vector3 to, int mask,
            float physicalDistance = float.PositiveInfinity, Predicate<Vector3> forbidden = null,
            Vector3[] physicalCorners = null, int areaMask = -1, float groundNavTolerance = 0.25f,
            bool allowWorldLadders = false, bool followed = false) : this(
            actor, from, to, null, mask, physicalDistance, forbidden, physicalCorners, areaMask,
            groundNavTolerance, allowWorldLadders, followed)
        {
        }

        /// <summary>
        /// A destination that is an entrance approach; the route may end with the walked tail to
        /// the door.
        /// </summary>
        internal RouteCheck(Transform actor, Vector3 from, BlacksiteEntranceApproach entrance, int mask,
            Predicate<Vector3> forbidden = null, Vector3[] physicalCorners = null, int areaMask = -1,
            float groundNavTolerance = 0.25f, bool allowWorldLadders = false, bool followed = false)
            : this(actor, from, entrance.Nav, entrance, mask, float.PositiveInfinity, forbidden,
                   physicalCorners, areaMask, groundNavTolerance, allowWorldLadders, followed)
        {
        }

        private RouteCheck(Transform actor, Vector3 from, Vector3 to, BlacksiteEntranceApproach entrance, int mask,
            float physicalDistance, Predicate<Vector3> forbidden, Vector3[] physicalCorners, int areaMask,
            float groundNavTolerance, bool allowWorldLadders, bool followed)
        {
            _actor = actor;
            _mask = mask;
            _physicalDistance = physicalDistance;
            _entrance = entrance;
            _forbidden = forbidden;
            _allowWorldLadders = allowWorldLadders;
            _followed = followed;
            _navTolerance = groundNavTolerance;
            if (!BlacksiteLandingGeometry.TryNavPoint(from, mask, out var nav, 0.6f, groundNavTolerance)) { Fail("route start does not match physical floor: " + BlacksiteLandingGeometry.DescribeEndpoint(from, mask, 0.6f)); return; }
            Vector3 navTo;
            if (entrance != null)
            {
                if (!entrance.Resolved) { Fail("route endpoint has no entrance approach: " + entrance.Verdict); return; }
                navTo = entrance.Nav;
            }
            else if (!BlacksiteLandingGeometry.TryNavPoint(to, mask, out navTo, 1.5f, groundNavTolerance))
            { Fail("route endpoint does not match physical floor: " + BlacksiteLandingGeometry.DescribeEndpoint(to, mask, 1.5f)); return; }
            var path = new NavMeshPath();
            // The NavMesh path supplies corners unless the caller gives physicalCorners. That
            // array is the one later updated in place with the positions stepped on.
            if (BlacksiteLandingGeometry.TryConnectedPath(from, nav, to, navTo, mask, path, areaMask))
            {
                Corners = physicalCorners ?? path.corners;
            }
            else if (Vector3.Distance(nav, navTo) <= ShortLegMetres)
            {
                // A failed path is tolerated only for a short leg, walked as a straight line and
                // still checked sample by sample.
                Corners = physicalCorners ?? new[] { nav, navTo };
            }
            else
            { Fail("no complete walking route"); return; }
            if (_allowWorldLadders) BlacksiteWorldLadder.ExpandRoute(Corners, mask);
            // Checked only after Corners is set, so a failed constructor exits with Corners
            // possibly null. Advance still never reads it, because Complete is already true.
            if (Corners.Length == 0 || !Steps.CanOccupy(actor, nav, mask, null)) { Fail("blocked or empty route start"); return; }
            // The first corner moves onto the physical floor, so the walk starts from a real
            // foothold.
            if (BlacksiteLandingGeometry.Ground(Corners[0], 0.6f, mask, null, out var floor)) Corners[0] = floor.point;

            _previous = Corners[0];
            Samples.Add(_previous);
            if (_forbidden != null && _forbidden(_previous)) Fail("route enters planned ship footprint");
        }

        private void Fail(string reason) { Complete = true; Success = false; Reason = reason; }

        /// <summary>
        /// Inside the tail, arrival needs only the distance test. Before the tail, the point must
        /// also have navigation.
        /// </summary>
        private bool ArrivedAtEntrance() => _entrance != null && BlacksiteLandingGeometry.AtEntrance(_previous, _entrance.Entrance) &&
            (_tailSteps > 0 || BlacksiteLandingGeometry.TryNavPoint(_previous, _mask, out _, 0.6f, 0.25f));

        /// <summary>
        /// Does at most budget units of work per call. Each unit is one walk sample, one tail
        /// sample, one ladder, or one state change.
        /// </summary>
        internal void Advance(int budget = 24)
        {
            while (!Complete && budget-- > 0)
            {
                if (ArrivedAtEntrance()) { Complete = true; Success = true; return; }
                if (_tailSteps > 0) { AdvanceTail(); continue; }
                // Once the corners are used up or the distance limit is reached, an approach with
                // a physical tail starts the tail walk; any other route ends in success.
                if (_corner >= Corners.Length || _walked >= _physicalDistance)
                {
                    if (_entrance != null && _entrance.PhysicalTail) { _tailBegin = _previous; _tailStep = 0; _tailSteps = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(_previous, _entrance.Door) / 0.15f)); continue; }
                    Complete = true; Success = true; return;
                }
                // Ladders are matched only at the start of a leg; a match jumps straight to the
                // last placed rung and skips sampling that leg.
                if (_step == 0 && _allowWorldLadders && BlacksiteWorldLadder.TryMatch(_previous, Corners[_corner], _mask, out var ladder, out var placed))
                {
                    foreach (var step in placed)
                    {
                        if (_forbidden != null && _forbidden(step)) { Fail("ladder enters planned ship footprint"); return; }
                    }
                    // The rungs count against the physical distance budget like any other stretch.
                    _walked += Vector3.Distance(_previous, placed[placed.Length - 1]);
                    _previous = placed[placed.Length - 1];
                    Samples.Add(_previous);
                    _corner++;
                    continue;
                }
                // A new leg is sampled every 0.15 m; a 3 m leg gets 20 samples.
                if (_step == 0) { _begin = _previous; _steps = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(_begin, Corners[_corner]) / 0.15f)); }
                // The sample budget counts tail samples too, so the whole route shares the roughly
                // 400 m limit.
                if (++_samples > 2700) { Fail("walking route exceeds 400m validation budget"); return; }
                var target = Vector3.Lerp(_begin, Corners[_corner], ++_step / (float)_steps);
                target.y = _previous.y;
                switch (BlacksiteLandingGeometry.WalkSample(_actor, _previous, target, _mask, _forbidden, out var stepped, out var blocker))
                {
                    case WalkRefusal.Unsupported:
                    case WalkRefusal.StepTooHigh: Fail("unsupported route or step above 0.32m at " + target + " from " + _previous); return;
                    case WalkRefusal.Footprint: Fail("route enters planned ship footprint"); return;
                    case WalkRefusal.Blocked: Fail("physical route blocked by " + (blocker != null ? blocker.name : "saturated query") + " at " + stepped.point); return;
                }
                // Followed routes also require moon navigation within tolerance under every
                // off-ship foothold.
                if (_followed && !BlacksiteShipNavigation.IsShipFloor(stepped.collider) &&
                    !BlacksiteLandingGeometry.TryMoonNav(stepped.point, _navTolerance, out _))
                { Fail("route has no matching navigation at " + stepped.point.ToString("F2") + ": " + NavGap(stepped.point)); return; }
                _walked += Vector3.Distance(_previous, stepped.point);
                _previous = stepped.point;
                Samples.Add(_previous);
                // After the last sample of a leg, its corner is replaced by the position actually
                // stepped on, and the next leg starts.
                if (_step == _steps) { Corners[_corner] = stepped.point; _corner++; _step = 0; }
            }
        }

        /// <summary>
        /// Reports how far the nearest navigation within 8 m lies from the floor, vertically and
        /// horizontally.
        /// </summary>
        private static string NavGap(Vector3 floor)
        {
            if (NavMesh.SamplePosition(floor, out var near, 8f, -1))
            {
                var above = near.position.y - floor.y;
                return $"nav {near.distance:0.00}m away ({Mathf.Abs(above):0.00}m {(above >= 0 ? "above" : "below")} the floor, {BlacksiteLandingGeometry.Flat(near.position - floor):0.00}m aside)";
            }
            return "no navigation within 8m";
        }

        private void AdvanceTail()
        {
            // Running out of tail samples before ArrivedAtEntrance held means the tail stops short
            // of the entrance.
            if (_tailStep >= _tailSteps) { Fail($"physical tail ends {BlacksiteLandingGeometry.Flat(_previous - _entrance.Entrance):0.00}m from the entrance at {_previous:F2}"); return; }
            if (++_samples > 2700) { Fail("walking route exceeds 400m validation budget"); return; }
            // The tail is sampled from where it began toward the door, with the height held at the
            // current foothold, as in TryDoorwayTail.
            var target = Vector3.Lerp(_tailBegin, _entrance.Door, ++_tailStep / (float)_tailSteps);
            target.y = _previous.y;
            var refused = BlacksiteLandingGeometry.WalkSample(_actor, _previous, target, _mask, _forbidden, out var stepped, out var blocker);
            if (refused != WalkRefusal.None)
            {
                Fail(BlacksiteLandingGeometry.TailRefusal(refused, target, _previous, stepped, blocker));
                return;
            }
            _walked += Vector3.Distance(_previous, stepped.point);
            _previous = stepped.point;
        }
    }
}
}
