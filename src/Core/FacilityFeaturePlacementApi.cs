/*
 * Lets outside code on the server ask for a spot to place a large fixture against a back wall of
 * the facility interior. RequestLargeBackWallPlacement checks the host state, clamps the supplied
 * dimensions into a footprint, and fixes the placement rules. It then starts BuildPlacement on the
 * plugin's coroutine host. BuildPlacement runs the budgeted plan search across frames, reserves
 * the chosen volume in FixtureReservationRegistry, and reports the pose, or a reason for failure,
 * through onComplete. The reservation goes to no caller and lasts until the round's reset clears
 * it.
 */
using System;
using System.Diagnostics;
using System.Collections;
using TelviVia.Facility.Interior.Placement;
using UnityEngine;

namespace TelviVia.Core;

/// <summary>
/// External placement API for externally owned large back-wall fixtures.
/// Callers supply typed dimensions.
///
/// The volume placed stays reserved until the round's contract state is reset.
/// </summary>
public static class FacilityFeaturePlacementApi
{
    public const int ProtocolVersion = 1;

    /// <summary>
    /// A false return means the request was turned down at once and onComplete will not be called:
    /// no coroutine host, no callback, no RoundManager, or not the server. A true return only means
    /// the search was scheduled.
    /// </summary>
    public static bool RequestLargeBackWallPlacement(
        string requesterId,
        float width,
        float height,
        float depth,
        float frontClearance,
        float minEntranceDistance,
        Action<bool, Vector3, Quaternion, Vector3, string> onComplete,
        float minSeparationFromOtherFixtures = 25f)
    {
        var runner = TelviVia.Plugin.CoroutineHost;
        var roundManager = RoundManager.Instance;
        if (runner == null ||
            onComplete == null ||
            roundManager == null ||
            !roundManager.IsServer)
        {
            return false;
        }

        // Raised only after the checks pass and before the request is built.
        InteriorFixtureHooks.RaiseBeforeExternalPlacementRequest();

        // The entrance distance has a floor of 8 (a request of 3 becomes 8) and the separation has
        // a floor of 0 (a negative value becomes 0). All other rules are fixed, whatever the
        // caller sends.
        var request = new InteriorPlacementRequest
        {
            Role = InteriorPlacementRole.LargeBackWall,
            Footprint = BuildLargeBackWallFootprint(
                width, height, depth, frontClearance),
            MinEntranceDistance = Mathf.Max(8f, minEntranceDistance),
            MinSeparationFromOtherFixturesMeters =
                Mathf.Max(0f, minSeparationFromOtherFixtures),
            AllowEntranceRoom = false,
            RequireWallContact = true,
            RequireFloorContact = true,
            PreferImportantRoom = true,
            RequireImportantRoomWhenReviewed = false,
            DisallowHallway = true,
            RequireBodyClearance = true,
            RequireReachableInteractionPoint = true,
            DebugLabel = BuildExternalLargeFixtureLabel(requesterId)
        };

        runner.StartCoroutine(
            BuildPlacement(request, onComplete));
        return true;
    }

    internal static void ClampLargeBackWallDimensions(
        float width,
        float height,
        float depth,
        float frontClearance,
        out float safeWidth,
        out float safeHeight,
        out float safeDepth,
        out float safeFrontClearance)
    {
        // The API owns the envelope. Callers cannot widen the placement
        // search by sending surprising values.
        safeWidth = Mathf.Clamp(width, 0.5f, 4f);
        // For example, a width of 10 becomes 4, a depth of 0.1 becomes 0.25, and a front clearance
        // of 5 becomes 3.
        safeHeight = Mathf.Clamp(height, 0.5f, 4f);
        safeDepth = Mathf.Clamp(depth, 0.25f, 2.5f);
        safeFrontClearance = Mathf.Clamp(frontClearance, 0.75f, 3f);
    }

    internal static FixtureFootprint BuildLargeBackWallFootprint(
        float width,
        float height,
        float depth,
        float frontClearance)
    {
        ClampLargeBackWallDimensions(
            width,
            height,
            depth,
            frontClearance,
            out float safeWidth,
            out float safeHeight,
            out float safeDepth,
            out float safeFrontClearance);

        // normalClearance is half the depth plus 0.035, clamped to 0.12 to 1.25, so a depth of 2
        // gives 1.035. bodyClearance is 0.48 times the height, clamped to 0.7 to 1.35, so a height
        // of 2 gives 0.96 and a height of 4 gives 1.35.
        return FixtureFootprint.LargeBackWall(
            width: safeWidth,
            height: safeHeight,
            depth: safeDepth,
            normalClearance: Mathf.Clamp(safeDepth * 0.5f + 0.035f, 0.12f, 1.25f),
            frontClearance: safeFrontClearance,
            bodyClearance: Mathf.Clamp(safeHeight * 0.48f, 0.7f, 1.35f));
    }

    /// <summary>
    /// This label is passed to TryReserve as the reservation's first argument and also names the
    /// request in warnings.
    /// </summary>
    internal static string BuildExternalLargeFixtureLabel(string requesterId)
    {
        return "external-large-fixture:" + Sanitize(requesterId);
    }

    private static System.Collections.IEnumerator BuildPlacement(
        InteriorPlacementRequest request,
        Action<bool, Vector3, Quaternion, Vector3, string> onComplete)
    {
        // One stopwatch is shared by every shouldYield call: it asks for a yield once 2.5 ms have
        // passed since the last restart, then starts timing the next slice.
        var frame = Stopwatch.StartNew();
        Func<bool> shouldYield = () =>
        {
            if (frame.Elapsed.TotalMilliseconds < 2.5)
            {
                return false;
            }

            frame.Restart();
            return true;
        };

        IEnumerator build = InteriorPlacementService.TryBuildPlanBudgeted(
            request,
            (ok, plan) =>
            {
                // A failed or empty plan reports the fixed reason "no-valid-placement" with zeroed
                // pose values.
                if (!ok || plan == null)
                {
                    onComplete(
                        false,
                        Vector3.zero,
                        Quaternion.identity,
                        Vector3.zero,
                        "no-valid-placement");
                    return;
                }

                // The caller gets no handle: the round's reset drops this reservation.
                FixtureReservationHandle reservation =
                    default(FixtureReservationHandle);
                bool ownsReservation = false;
                bool transferredReservation = false;
                FixtureReservationConflict reservationConflict = default;
                try
                {
                    // When the reservation conflicts, the conflict's diagnostic string is passed
                    // as the failure reason.
                    if (!FixtureReservationRegistry.TryReserve(
                            request.DebugLabel,
                            plan.Pose.Source,
                            request.Footprint,
                            plan.Pose.Position,
                            plan.Pose.Rotation,
                            out reservation,
                            out reservationConflict))
                    {
                        onComplete(
                            false,
                            Vector3.zero,
                            Quaternion.identity,
                            Vector3.zero,
                            reservationConflict.ToDiagnosticString());
                        return;
                    }

                    // Both flags are set before onComplete runs, so if the callback throws, the
                    // exception is only logged and the reserved volume stays held until the round
                    // reset.
                    ownsReservation = true;
                    transferredReservation = true;
                    onComplete(
                        true,
                        plan.Pose.Position,
                        plan.Pose.Rotation,
                        plan.Pose.InteractionPoint,
                        plan.FallbackTier);
                }
                catch (Exception ex)
                {
                    if (ownsReservation && !transferredReservation)
                    {
                        FixtureReservationRegistry.Release(reservation);
                    }
                    // An exception from the callback is logged with the request label and is not
                    // rethrown, so the coroutine keeps running.
                    TelviVia.Plugin.Log?.LogWarning(
                        "[ZENRIRIX.FacilityPlacement] Completion callback failed for '" +
                        request.DebugLabel + "': " + ex.Message);
                }
            },
            shouldYield);

        // Passes each value the inner search yields on to Unity, which spreads the budgeted build
        // over frames.
        while (build.MoveNext())
        {
            yield return build.Current;
        }
    }

    /// <summary>
    /// A null or whitespace-only id becomes "unknown". Other ids are trimmed and cut to 48
    /// characters, so a 60-character id keeps only its first 48.
    /// </summary>
    private static string Sanitize(string value)
    {
        string safe = string.IsNullOrWhiteSpace(value)
            ? "unknown"
            : value.Trim();
        return safe.Length <= 48 ? safe : safe.Substring(0, 48);
    }
}
