/*
 * Decides whether a landed ship can be boarded from the ground and records where. TryAccess first
 * proves a drop zone beyond the deck lip, then a ladder foot on one side, then ground two metres
 * past the drop landing. It then delegates the staging, egress and ladder-route checks, and every
 * failure returns a text reason. Access points are stored relative to the origin in ship-local
 * axes, so WithinPassage and OnDeck can later test positions against the deck, the lip strip and
 * the ladder foot.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using TelviVia.Contracts._Shared;
using ZENRIRIXCore;
namespace TelviVia.Escalations.BlacksiteRetrieval;
/// <summary>Ship boarding access checks: drop landing and ladder foot.</summary>
internal static class BlacksiteBoardingGeometry
{
    /// <summary>
    /// Ship-local position of the deck lip. Its height sets the drop height and the top of the
    /// clearance column.
    /// </summary>
    internal static readonly Vector3 Lip = new Vector3(0f, -0.03f, 11.75f);
    internal static readonly Vector3 LipStep = new Vector3(0f, 0f, 11.55f);
    /// <summary>
    /// Reused by every clearance check. A result count equal to its length is taken as saturation,
    /// not as a complete answer.
    /// </summary>
    private static readonly Collider[] Overlaps = new Collider[96];
    private static readonly RaycastHit[] Hits = new RaycastHit[32];
    /// <summary>
    /// Lateral offsets of the three drop probes.
    /// </summary>
    private static readonly float[] DropColumns = { -1.2f, 0f, 1.2f };
    internal const int Options = 1;

    internal const string LegacyPlateName = "BlacksiteAccessRamp";

    internal static bool TryAccess(Vector3 origin, Quaternion rotation, int mask,
        float footToDeck, out BlacksiteLandingAccess access, out Vector3 exit, out string reason,
        Transform ignoreRoot = null, int members = 6,
        bool deferGroundRoutes = false)
    {
        access = default(BlacksiteLandingAccess);
        exit = default(Vector3);
        // Starts at -1, so a failed ladder search leaves no ladder chosen.
        access.LadderIndex = -1;
        access.FootToDeck = footToDeck;
        Vector3 dropLanding;
        if (!TryDropZone(origin, rotation, mask, footToDeck, ignoreRoot,
            out dropLanding, out access.DropHeight, out reason))
        {
            return false;
        }
        Vector3 ladderFoot = default(Vector3);
        string portReason = null, stbdReason = null;
        // Index 1, reported as port, is tried before 0, reported as starboard. The first foot that
        // passes wins, and both failure reasons are kept for the message.
        foreach (int candidate in new[] { 1, 0 })
        {
            string candidateReason;
            if (TryLadderFoot(origin, rotation, candidate, mask, footToDeck,
                ignoreRoot, out ladderFoot, out candidateReason))
            {
                access.LadderIndex = candidate;
                break;
            }
            if (candidate == 1)
            {
                portReason = candidateReason;
            }
            else
            {
                stbdReason = candidateReason;
            }
        }
        if (!access.HasLadder)
        {
            reason = "no ladder foot on walkable ground (port: " + portReason +
                "; starboard: " + stbdReason + ")";
            return false;
        }
        Quaternion inverse = Quaternion.Inverse(rotation);
        (string Name, float Rail, float Rung, float RungStep) geometry =
            BlacksiteLandingGearPolicy.Ladders[access.LadderIndex];
        // Offsets from the origin are rotated into ship-local axes, the frame that WithinPassage
        // tests against.
        access.DropLandingLocal = inverse * (dropLanding - origin);
        access.LadderMountLocal = inverse * (ladderFoot - origin);
        // The ladder top comes only from ladder geometry: 0.55 rung steps inboard of the rail, at
        // deck height.
        access.LadderTopLocal = new Vector3(
            geometry.Rail - geometry.RungStep * 0.55f, 0f, geometry.Rung);
        // The exit lies two metres beyond the drop landing.
        if (!BlacksiteLandingGeometry.TryFloorNav(dropLanding + rotation * new Vector3(
            0f, 0f, 2f), mask, out exit, 0.6f))
        {
            reason = "no physical ground beyond the drop landing";
            return false;
        }
        if (!BlacksiteShipNavigation.TryDropToStaging(
            dropLanding, exit, mask, out reason))
        {
            return false;
        }
        // With deferGroundRoutes set, the egress-slot and ladder-route checks are skipped and
        // success is returned.
        if (deferGroundRoutes)
        {
            reason = null;
            return true;
        }
        Vector3[] slots;
        if (!BlacksiteShipNavigation.TryEgressSlots(rotation, exit, members, mask,
            out slots, out reason))
        {
            return false;
        }
        if (!BlacksiteShipNavigation.TryLadderGroundRoute(origin, rotation,
            BlacksitePhysicalStep.ProbeTransform, exit, in access, mask, out slots, out reason))
        {
            return false;
        }
        reason = null;
        return true;
    }

    /// <summary>Three ground probes across the drop footprint beyond the lip;
    /// the landing must be level, below the lip, clear and navigable.</summary>
    internal static bool TryDropZone(Vector3 origin, Quaternion rotation, int mask,
        float footToDeck, Transform ignoreRoot, out Vector3 landing,
        out float height, out string reason)
    {
        landing = default(Vector3);
        height = 0f;
        float highest = float.NegativeInfinity, lowest = float.PositiveInfinity;
        foreach (float column in DropColumns)
        {
            RaycastHit hit;
            // Each probe starts at foot level 12.65 m forward, beyond the lip at 11.75 m.
            if (!BlacksiteLandingGeometry.ProbeGround(origin + rotation * new Vector3(
                column, -footToDeck, 12.65f), 2.5f, mask, ignoreRoot, out hit, out reason))
            {
                reason = "drop landing has no ground";
                return false;
            }
            // A hit normal with y below 0.8 rejects the probe as too steep.
            if (hit.normal.y < 0.8f)
            {
                reason = "drop landing slope exceeds 37 degrees";
                return false;
            }
            highest = Mathf.Max(highest, hit.point.y);
            lowest = Mathf.Min(lowest, hit.point.y);
            if (column == 0f) landing = hit.point;
        }
        // Example: hits at y 3.1, 3.3 and 3.2 spread 0.2 m and pass; hits at 3.0 and 3.4 spread
        // 0.4 m and fail.
        if (highest - lowest > 0.35f) { reason = "drop landing uneven"; return false; }
        // Ground level with or above the lip is not a drop.
        height = (origin + rotation * Lip).y - landing.y;
        if (height < 0.15f) { reason = "ground rises to the lip at the drop point"; return false; }
        // The drop may not exceed the landing gear's ceiling.
        float ceiling = BlacksiteLandingGearPolicy.DropCeiling(footToDeck);
        if (height > ceiling)
        {
            reason = "lip drop " + height.ToString("0.00") + "m exceeds " +
                ceiling.ToString("0.00") + "m";
            return false;
        }
        // The landing must have room for a body.
        Collider occupied;
        if (!BlacksitePhysicalStep.CanOccupy(BlacksitePhysicalStep.ProbeTransform,
            landing, mask, out occupied, Ignoring(ignoreRoot)))
        {
            reason = "drop landing occupied by " + (occupied != null
                ? occupied.name : "saturated query");
            return false;
        }
        // Clear column between the landing floor and head height above the
        // lip; fail closed if the physical query saturates.
        float bottom = highest - origin.y + 0.15f;
        // Example: origin y 0 and highest ground at -3 give bottom -2.85 and top 1.87. The box is
        // then centred at local y -0.49 with a half height of 2.36, 12.2 m forward, 2.6 m wide and
        // 1.4 m deep.
        float top = Lip.y + 1.9f;
        Vector3 center = origin + rotation * new Vector3(
            0f, (bottom + top) * 0.5f, 12.2f);
        Vector3 half = new Vector3(1.3f, (top - bottom) * 0.5f, 0.7f);
        int found = Physics.OverlapBoxNonAlloc(center, half, Overlaps, rotation, mask,
            QueryTriggerInteraction.Ignore);
        if (found == Overlaps.Length)
        {
            reason = "drop column clearance query saturated";
            return false;
        }
        for (int i = 0; i < found; i++)
        {
            if (Overlaps[i] == null) continue;
            // Colliders under ignoreRoot are skipped; any other overlap fails the check.
            if (ignoreRoot == null || !Overlaps[i].transform.IsChildOf(ignoreRoot))
            {
                reason = "drop column intersects " + Overlaps[i].name;
                return false;
            }
        }
        // The landing is replaced by its navigation-snapped position, which is the point the
        // caller receives.
        if (!BlacksiteLandingGeometry.TryFloorNav(landing, mask, out landing, 0.6f))
        {
            reason = "drop landing has no navigation";
            return false;
        }
        reason = null;
        return true;
    }

    /// <summary>
    /// Returns a filter that matches colliders under root, or null when there is no root to ignore.
    /// </summary>
    private static Predicate<Collider> Ignoring(Transform root)
    {
        if (root == null)
        {
            return null;
        }
        return collider => collider.transform.IsChildOf(root);
    }

    internal static bool TryLadderFoot(Vector3 origin, Quaternion rotation, int ladder,
        int mask, float footToDeck, Transform ignoreRoot, out Vector3 mount, out string reason)
    {
        (string Name, float Rail, float Rung, float RungStep) geometry =
            BlacksiteLandingGearPolicy.Ladders[ladder];
        // Foot of the ladder, just outboard of the rail.
        mount = origin + rotation * new Vector3(
            geometry.Rail + geometry.RungStep * 1.2f, -footToDeck, geometry.Rung);
        RaycastHit hit;
        if (!BlacksiteLandingGeometry.ProbeGround(mount, 2.5f, mask, ignoreRoot,
            out hit, out reason))
        {
            reason = "ladder " + geometry.Name + " foot has no ground";
            return false;
        }
        if (hit.normal.y < 0.8f)
        {
            reason = "ladder " + geometry.Name + " foot slope exceeds 37 degrees";
            return false;
        }
        // From here mount holds the ground hit, and later the navigation-snapped point.
        mount = hit.point;
        // Ground below the bottom rung cannot be reached from the ladder.
        if ((Quaternion.Inverse(rotation) * (mount - origin)).y < -5.9638853f)
        {
            reason = "ladder " + geometry.Name + " ground lies below the physical bottom rung";
            return false;
        }
        Collider busy;
        if (!BlacksitePhysicalStep.CanOccupy(BlacksitePhysicalStep.ProbeTransform,
            mount, mask, out busy, Ignoring(ignoreRoot)))
        {
            reason = "ladder " + geometry.Name + " foot obstructed by " +
                (busy != null ? busy.name : "saturated query");
            return false;
        }
        // The hull carve test uses the ground hit, before navigation snapping.
        if (BlacksiteHullBlockers.InsideFixedGroundCarve(
            Quaternion.Inverse(rotation) * (mount - origin)))
        {
            reason = "ladder " + geometry.Name + " foot lies inside planned hull navigation carve";
            return false;
        }
        if (!BlacksiteLandingGeometry.TryFloorNav(mount, mask, out mount, 0.6f))
        {
            reason = "ladder " + geometry.Name + " foot has no navigation";
            return false;
        }
        reason = null;
        return true;
    }

    /// <summary>
    /// Casts down 2.3 m from 2.4 m above the point, so only surfaces between 0.1 m and 2.4 m above
    /// it count. It returns the first upward-facing hit under ship found in the buffer;
    /// RaycastNonAlloc gives no distance order.
    /// </summary>
    internal static bool ShipSurfaceAbove(Transform ship, Vector3 point, int mask, out string name)
    {
        name = null;
        int count = Physics.RaycastNonAlloc(point + Vector3.up * 2.4f, Vector3.down,
            Hits, 2.3f, mask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count && i < Hits.Length; i++)
        {
            if (Hits[i].collider != null && Hits[i].normal.y > 0.5f &&
                Hits[i].transform.IsChildOf(ship))
            {
                name = Hits[i].collider.name;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Repeat calls change nothing: the navigation root is added only when absent, and the legacy
    /// plate is only switched off while active.
    /// </summary>
    internal static void Apply(Transform ship)
    {
        if (ship == null) return;
        if (ship.GetComponent<BlacksiteShipNavigationRoot>() == null)
        {
            ship.gameObject.AddComponent<BlacksiteShipNavigationRoot>();
        }
        Transform legacy = ship.Find(LegacyPlateName);
        // Hide the plate left over from older builds.
        if (legacy != null && legacy.gameObject.activeSelf) legacy.gameObject.SetActive(false);
    }
    /// <summary>
    /// Ship-local deck box: 5.6 m wide, from z -8 to 12, within 0.65 m of deck height.
    /// </summary>
    internal static bool OnDeck(Vector3 local) => Mathf.Abs(local.x) < 2.8f &&
        local.z > -8f && local.z < 12f &&
        Mathf.Abs(local.y) < 0.65f;

    internal static bool WithinPassage(Vector3 local, in BlacksiteLandingAccess access)
    {
        if (OnDeck(local)) return true;
        // The lip strip runs from z 11.25 to 15.45, at the drop landing's height.
        if (Mathf.Abs(local.x) < 2.8f && local.z > Lip.z - 0.5f &&
            local.z < 15.45f &&
            Mathf.Abs(local.y - access.DropLandingLocal.y) < 0.65f)
        {
            return true;
        }
        if (!access.HasLadder) return false;
        Vector3 relative = local - access.LadderMountLocal;
        // Being within 0.8 m vertically and 3.5 m horizontally of the ladder mount counts as
        // standing at the ladder foot.
        if (Mathf.Abs(relative.y) < 0.8f &&
            new Vector2(relative.x, relative.z).magnitude < 3.5f)
        {
            return true;
        }
        return false;
    }
}
