/*
 * Finds a floor spot for the defuse bomb by running a budgeted interior placement search across
 * several frames, then reserving the bomb footprint at that spot. TryResolve keeps driving a
 * shared enumerator held in static fields and stops each call after about 8 ms. It reports
 * complete only once the search has finished. Search runs a strict pass that requires fixture
 * separation, then a relaxed pass, and stores the result in _plan through a callback. Reset
 * disposes and clears that shared state, and TryResolve calls it as soon as the search ends.
 */
using System;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.Facility.Interior.Placement;

namespace TelviVia.Contracts.Defuse
{
    internal static class DefuseFloorBombPlacer
    {
        /// <summary>
        /// Restarted on each TryResolve call. TryResolve's loop and the search's yield predicate
        /// both compare it to 8 ms, so the work done in one frame stays near that budget.
        /// </summary>
        private static readonly Stopwatch Frame = new Stopwatch();
        private static IEnumerator _scan;
        private static InteriorPlacementPlan _plan;
        /// <summary>
        /// True when the plan came from the second pass, which did not require fixture separation.
        /// </summary>
        private static bool _planAllowsCrowding;

        internal static void Reset()
        {
            (_scan as IDisposable)?.Dispose();
            _scan = null;
            _plan = null;
            _planAllowsCrowding = false;
        }

        internal static bool TryResolve(out Vector3 position, out Quaternion rotation, out string source, out bool complete)
        {
            position = default;
            rotation = Quaternion.identity;
            source = "room-floor-search";
            complete = false;
            Frame.Restart();
            if (_scan == null) _scan = Search();
            // Returning false with complete still false tells the caller to call again on a later
            // frame. The enumerator persists in _scan, so the next call resumes where this one
            // stopped.
            while (_scan.MoveNext())
            {
                if (Frame.Elapsed.TotalMilliseconds >= 8d) return false;
            }

            // The plan and its pass flag are copied here because Reset clears the statics.
            InteriorPlacementPlan plan = _plan;
            bool strictAttempt = !_planAllowsCrowding;
            Reset();
            complete = true;
            if (plan == null) return false;
            // Lifts the bomb 5 cm above the planned floor pose.
            position = plan.Pose.Position + Vector3.up * 0.05f;
            rotation = plan.Pose.Rotation;
            float nearestFixture = FixtureReservationRegistry.GetNearestReservationCenterDistance(position);
            // Reservations may change while the scan spans frames, so a strict-pass plan is
            // checked again here. Failing returns false with complete set to true, and the next
            // call starts a fresh search.
            if (strictAttempt && !DefusePlacementPolicy.IsSeparated(nearestFixture))
            {
                ContractsBootstrap.Log?.LogWarning("[MoonContracts.Defuse] Floor spacing changed during the scan; retrying.");
                return false;
            }
            if (!FixtureReservationRegistry.TryReserve(
                    "defuse-bomb",
                    "defuse-floor",
                    DefuseElevatedBombPlacer.CreateBombFootprint(),
                    position,
                    rotation,
                    out FixtureReservationHandle _,
                    out FixtureReservationConflict conflict))
            {
                ContractsBootstrap.Log?.LogWarning("[MoonContracts.Defuse] Floor reservation lost: " + conflict.ToDiagnosticString() + "; retrying.");
                return false;
            }
            source = "room-floor:" + plan.Pose.TileName + ":" + plan.FallbackTier;
            // A strict-pass plan that lacks separation has already returned above, so only a
            // relaxed-pass plan can get here. This branch only logs that relaxation.
            if (!DefusePlacementPolicy.IsSeparated(nearestFixture))
            {
                ContractsBootstrap.Log?.LogWarning(string.Format(
                    "[MoonContracts.Defuse] Spacing relaxed after no validated 25m placement: nearestFixture={0:0.00}m tile='{1}'.",
                    nearestFixture,
                    plan.Pose.TileName));
            }
            return true;
        }

        private static IEnumerator Search()
        {
            // Pass 0 requires 25 m separation. Pass 1 runs only when pass 0 produced no plan.
            for (int pass = 0; pass < 2 && _plan == null; pass++)
            {
                InteriorPlacementRequest request = new InteriorPlacementRequest
                {
                    Role = InteriorPlacementRole.DefuseContainer,
                    Footprint = DefuseElevatedBombPlacer.CreateBombFootprint(),
                    RequireWallContact = false,
                    RequireFloorContact = true,
                    RequireBodyClearance = true,
                    RequireReachableInteractionPoint = true,
                    DisallowHallway = true,
                    MinEntranceDistance = 24f,
                    MinSeparationFromOtherFixturesMeters = 25f,
                    RequireFixtureSeparation = pass == 0,
                    DebugLabel = "defuse-bomb-floor"
                };
                IEnumerator search = InteriorPlacementService.TryBuildPlanBudgeted(
                    request,
                    (ok, plan) =>
                    {
                        if (!ok) return;
                        _plan = plan;
                        // Marks plans from pass 1 so that TryResolve skips the strict spacing
                        // recheck.
                        _planAllowsCrowding = pass > 0;
                    },
                    () => Frame.Elapsed.TotalMilliseconds >= 8d);
                while (search.MoveNext())
                {
                    // Forwards each inner step so that TryResolve's budget check runs between
                    // them.
                    yield return search.Current;
                }
            }

            yield break;
        }
    }
}
