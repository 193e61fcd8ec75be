/*
 * Checks and builds walking navigation for a ship deck and its ground access. It binds agents to a
 * deck-only NavMesh area, checks the aisle, door, lip, drop landing, ground staging and optional
 * ladder routes in a fixed order, and chooses seat, boarding and egress slots. It also adds
 * one-way links between deck and ground. AdvanceCandidateDeck is a proof meant to be called once
 * per step: it copies the ship's solid colliders into a hidden shell, bakes a deck NavMesh for
 * each rotation and ladder index, walks staged route checks and caches the verdict. Its progress
 * lives in static fields, so only one proof runs at a time, and AbandonPendingProof drops it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.AI;
using TelviVia.Escalations;
using TelviVia.Escalations._Shared;
using Object = UnityEngine.Object;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    internal static class BlacksiteShipNavigation
    {
        /// <summary>
        /// NavMesh area index given to every deck build source; the mask is bit 3, value 8, so deck
        /// queries ignore ground areas.
        /// </summary>
        internal const int DeckArea = 3;
        internal const int DeckAreaMask = 1 << DeckArea;
        /// <summary>
        /// Seat columns sit at local x -.65 and +.65; an approach point is placed 1.4 m further
        /// along local z than its seat.
        /// </summary>
        private const float SeatColumnX = .65f, SeatApproachAhead = 1.4f;
        /// <summary>
        /// Zero width makes the drop link a point link. The ladder width is reused as the ground
        /// probe width and as the vertical tolerance in InBoardingArea.
        /// </summary>
        internal const float DropLinkWidth = 0f;
        internal const float LadderLinkWidth = .6f;
        /// <summary>
        /// Local z of each boarding row, 1.3 m apart. A banked ship adds six rows that continue
        /// down to -5.1.
        /// </summary>
        private static readonly float[] BoardingRows = {6.6f, 5.3f, 4f, 2.7f},
            BankedBoardingRows = {6.6f, 5.3f, 4f, 2.7f, 1.4f, .1f, -1.2f, -2.5f, -3.8f, -5.1f};
        /// <summary>
        /// One ground-route variant per entry; 0 means a direct walk, larger values detour that
        /// many metres outward from the ladder.
        /// </summary>
        internal static readonly float[] LadderRouteClearances = {0f, .8f, 1.8f, 3f};
        /// <summary>
        /// Start of the drop link in ship-local space, 0.35 m back along z from the lip.
        /// </summary>
        internal static readonly Vector3 DropLinkStart = BlacksiteBoardingGeometry.Lip
                                                         + new Vector3(0, 0, -.35f);
        /// <summary>
        /// Hidden collider shell used by the proof and the geometry it was copied from; a different
        /// source rebuilds the shell.
        /// </summary>
        private static Transform _searchDeck, _searchSource;
        /// <summary>
        /// Longest single AdvanceCandidateDeck call so far in milliseconds; Math.Max means it only
        /// grows.
        /// </summary>
        internal static double LastDeckProofMilliseconds;
        /// <summary>
        /// In-progress proof state carried between AdvanceCandidateDeck calls: the async bake, its
        /// data and attached instance, the route being advanced, the stage (0 attach, 1 ladder leg,
        /// 2 door to lip), the cache key it started under and the measured lip gap.
        /// </summary>
        private static AsyncOperation _deckBuild;
        private static NavMeshData _proofData;
        private static NavMeshDataInstance _proofInstance;
        private static BlacksiteLandingGeometry.RouteCheck _proofRoute;
        private static int _proofStage;
        private static string _proofKey;
        private static float _proofLipNavGap;
        /// <summary>
        /// Child transforms still waiting to be copied, each paired with the copy that becomes its
        /// parent. The queue is drained a few entries per call.
        /// </summary>
        private static readonly Queue<(Transform Source, Transform Copy)> SearchCopies =
            new Queue<(Transform, Transform)>();

        /// <summary>
        /// Proof verdicts keyed by rotation and ladder index. A null Reason means the deck passed;
        /// entries stop being added at 128.
        /// </summary>
        private static readonly Dictionary<string, (string Reason, float LipNavGap)> DeckProofs =
            new Dictionary<string, (string, float)>();

        /// <summary>
        /// A collider counts as ship floor when any ancestor carries BlacksiteShipNavigationRoot,
        /// which the search shell also receives.
        /// </summary>
        internal static bool IsShipFloor(Collider floor) => floor != null
                                                            && floor.GetComponentInParent<
                                                                BlacksiteShipNavigationRoot>() != null;

        /// <summary>
        /// The slot must ground on ship floor, with deck navigation within 0.4 m and no more than
        /// 0.15 m above or below that ground. Only then is the agent moved. Off-mesh links are set
        /// not to auto-traverse, so the agent stops at them.
        /// </summary>
        internal static bool TryBindDeploymentAgent(NavMeshAgent agent, Vector3 validatedSlot, int mask)
        {
            if (agent == null || !BlacksiteLandingGeometry.Ground(validatedSlot, LadderLinkWidth, mask, null,
                    out var ground) || !IsShipFloor(ground.collider)
                                     || !NavMesh.SamplePosition(ground.point, out var hit, .4f,
                                         DeckAreaMask)
                                     || Mathf.Abs(hit.position.y - ground.point.y) > .15f) return false;
            agent.autoTraverseOffMeshLink = false;
            var previous = agent.areaMask;
            try
            {
                // The agent is disabled while its transform is moved and its mask narrowed, then
                // re-enabled, so it attaches at the new spot with deck-only access.
                agent.enabled = false;
                agent.transform.position = hit.position;
                agent.areaMask = DeckAreaMask;
                agent.enabled = true;
                // Success needs the warp to succeed, the agent to be on a NavMesh, and its final
                // height to stay within 0.15 m of the grounded point.
                return agent.Warp(hit.position) && agent.isOnNavMesh
                                                && Mathf.Abs(agent.transform.position.y - ground.point.y)
                                                <= .15f;
            }
            finally
            {
                // Runs on success and failure alike: the agent gets its earlier areas back plus
                // the deck area, so it keeps deck access afterwards.
                agent.areaMask = previous | DeckAreaMask;
            }
        }

        /// <summary>
        /// The ship passage is checked first. Egress slots for the given member count are looked up
        /// only if it passes, and their failure reason gets a ground staging prefix.
        /// </summary>
        internal static bool ValidatePassageRoutes(Transform ship, in BlacksiteLandingAccess access,
            Vector3 outside, int members, int mask, out Vector3[] egress, out string ladderWhy,
            out string reason)
        {
            egress = null;
            if (!TryShipPassage(ship, access, ship.TransformPoint(access.DropLandingLocal), outside,
                    mask, out ladderWhy, out reason)) return false;
            if (!TryEgressSlots(ship, outside, members, mask, out egress, out reason))
            {
                reason = "ground staging: " + reason;
                return false;
            }

            reason = null;
            return true;
        }

        /// <summary>
        /// Checks in order: aisle to door, outbound lip tail, door to deck end, soldier
        /// reachability from deck end to drop landing, then drop to outside staging. Ladder checks
        /// run only when the access has a ladder. A ladder failure is written to both ladderWhy and
        /// reason and fails the whole passage.
        /// </summary>
        private static bool TryShipPassage(Transform ship, in BlacksiteLandingAccess access, Vector3 drop,
            Vector3 outside, int mask, out string ladderWhy, out string reason)
        {
            ladderWhy = null;
            var actor = BlacksitePhysicalStep.ProbeTransform;
            // Requires a child named DoorApproach; its world position is the door end of several
            // routes.
            var entry = ship.Find("DoorApproach").position;
            if (!TryAisleToDoor(ship, mask, out reason)) return false;
            if (!TryLipTail(ship, actor, mask, true, out var deckEnd, out _, out reason) ||
                !BlacksiteLandingGeometry.WalkRoute(actor, entry, deckEnd, mask, out _, out reason))
            {
                reason = "door to lip: " + reason;
                return false;
            }

            // Unlike the physical walk checks, this uses the reachability query with a soldier
            // stance to confirm the lip connects to the drop landing.
            var stance = BlacksiteTraveller.Soldier(true);
            if (!BlacksiteReachability.Walk(stance, deckEnd, drop).Reachable)
            {
                reason = "deck lip does not link to the drop landing";
                return false;
            }

            if (!TryDropToStaging(drop, outside, mask, out reason)) return false;
            if (!access.HasLadder)
            {
                reason = null;
                return true;
            }
            // Ladder checks: the top must ground on ship floor. A non-hover ladder then walks the
            // full ladder leg to the door. A hover ladder only needs deck navigation within 0.8 m
            // of its top, plus an inbound lip tail and a walk from the lip back to the door.
            if (!BlacksiteLandingGeometry.Ground(ship.TransformPoint(access.LadderTopLocal), LadderLinkWidth,
                    mask, null, out var ladderTop) || !IsShipFloor(ladderTop.collider))
                ladderWhy = "ladder top is not on the ship floor";
            else if (!access.Hover) ladderWhy = TryLadderLeg(ship, access, mask, out var ladderReason) ? null : ladderReason;
            else if (!TrySampleLadderTop(ship, access.LadderTopLocal, out _))
                ladderWhy = "ladder top has no deck navigation";
            else if (!TryLipTail(ship, actor, mask, false, out var outboundEnd, out _, out var lipReason) ||
                     !BlacksiteLandingGeometry.WalkRoute(actor, outboundEnd, entry, mask, out _,
                         out lipReason)) ladderWhy = "ladder top to the door: " + lipReason;

            if (ladderWhy != null)
            {
                reason = ladderWhy;
                return false;
            }

            reason = null;
            return true;
        }

        /// <summary>
        /// Returns an unadvanced route check from the ladder top to DoorApproach, or null with a
        /// reason. Null happens when no deck navigation lies within 0.4 m of the top or the sampled
        /// point is more than 0.15 m off in height. TryLadderGroundRoute's callers and
        /// AdvanceCandidateDeck advance it at their own pace.
        /// </summary>
        internal static BlacksiteLandingGeometry.RouteCheck LadderLeg(Transform ship,
            in BlacksiteLandingAccess access, int mask, out string reason)
        {
            var top = ship.TransformPoint(access.LadderTopLocal);
            reason = NavMesh.SamplePosition(top, out var hit, .4f, DeckAreaMask)
                     && Mathf.Abs(hit.position.y - top.y) <= .15f
                ? null
                : "ladder top has no matching deck navigation";
            return reason == null
                ? new BlacksiteLandingGeometry.RouteCheck(BlacksitePhysicalStep.ProbeTransform, top,
                    ship.Find("DoorApproach").position, mask)
                : null;
        }

        internal static bool TryLadderLeg(Transform ship, in BlacksiteLandingAccess access, int mask,
            out string reason)
        {
            var check = LadderLeg(ship, access, mask, out reason);
            if (check == null) return false;
            while (!check.Complete) check.Advance(24);
            reason = check.Success ? null : "ladder top to the door: " + check.Reason;
            return check.Success;
        }

        /// <summary>
        /// Walks from the BoardingPoint child to the DoorApproach child; both children must exist.
        /// </summary>
        internal static bool TryAisleToDoor(Transform ship, int mask, out string reason)
        {
            if (BlacksiteLandingGeometry.WalkRoute(BlacksitePhysicalStep.ProbeTransform,
                    ship.Find("BoardingPoint").position,
                    ship.Find("DoorApproach").position, mask, out _,
                    out reason)) return true;
            reason = "aisle to door: " + reason;
            return false;
        }

        /// <summary>
        /// Failures get a drop to staging prefix so the failing leg shows in the reason.
        /// </summary>
        internal static bool TryDropToStaging(Vector3 drop, Vector3 exit, int mask, out string reason)
        {
            if (BlacksiteLandingGeometry.WalkRoute(BlacksitePhysicalStep.ProbeTransform, drop, exit, mask,
                    out _, out reason)) return true;
            reason = "drop to staging: " + reason;
            return false;
        }

        /// <summary>
        /// Ring -1 tries the desired point. Rings 0 to 17 alternate columns, and integer division
        /// pairs them into rows: ring 0 is (-.65, 5.3), ring 1 is (.65, 5.3), ring 2 is (-.65,
        /// 4.0), and ring 17 reaches z 5.3 - 8*1.3 = -5.1. A candidate must also pass CanOccupy and
        /// walk via the staging point at local z 5.3 to the approach.
        /// </summary>
        internal static bool TryDeploymentSlot(Transform ship, Transform actor, Vector3 desired, Vector3 approach,
            IReadOnlyList<Vector3> occupied, int mask, out Vector3 position)
        {
            position = Vector3.zero;
            for (var ring = -1; ring < 18; ring++)
            {
                if (!BlacksiteLandingGeometry.TryFloorNav(
                        ring < 0 ? desired : ship.TransformPoint(new Vector3(ring % 2 == 0 ? -.65f : SeatColumnX,
                            .1f, 5.3f - ring / 2 * 1.3f)), mask, out var nav, .3f) ||
                    Mathf.Abs(ship.InverseTransformPoint(nav).y) > .15f) continue;
                // The hit only carries the sampled position; no other NavMeshHit field is read.
                var hit = new NavMeshHit { position = nav };
                var beside = true;
                for (var i = 0; i < occupied.Count; i++)
                {
                    // Candidates more than 0.1 m further along local z than any occupied slot are
                    // rejected, so new slots land at or below the lowest occupied z.
                    if (ship.InverseTransformPoint(hit.position).z
                        > ship.InverseTransformPoint(occupied[i]).z + .1f)
                    {
                        beside = false;
                        break;
                    }
                }

                for (var i = 0; i < occupied.Count; i++)
                {
                    // Horizontal spacing: a candidate within 1.12 m of an occupied slot is
                    // rejected; columns 1.3 m apart still fit side by side.
                    if (Vector3.ProjectOnPlane(occupied[i] - hit.position, Vector3.up).magnitude
                        < 1.12f)
                    {
                        beside = false;
                        break;
                    }
                }

                if (!beside || !BlacksitePhysicalStep.CanOccupy(actor, hit.position, mask)) continue;
                var staging = ship.TransformPoint(new Vector3(0, 0, 5.3f));
                if (BlacksiteLandingGeometry.WalkRoute(actor, hit.position, staging, mask, out _,
                        out _) && BlacksiteLandingGeometry.WalkRoute(actor, staging, approach, mask,
                        out _, out _))
                {
                    // Raised 2 cm above the navigation surface.
                    position = hit.position + Vector3.up * .02f;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The ship counts as banked when its up axis tilts more than one degree from world up.
        /// </summary>
        private static bool Banked(Transform ship) => Vector3.Angle(ship.up, Vector3.up) > 1f;

        /// <summary>
        /// Keeps x inside the seat columns, sets local y to 0, and moves z 1.4 m forward clamped to
        /// [2.2, 7.6], or [-3.7, 7.6] when banked. Example: a level-ship seat at z 0 gives 1.4,
        /// clamped to 2.2; a seat at z 5.3 gives 6.7.
        /// </summary>
        internal static Vector3 SeatApproach(Transform ship, Vector3 seat)
        {
            var local = ship.InverseTransformPoint(seat);
            return ship.TransformPoint(new Vector3(
                Mathf.Clamp(local.x, -.65f, SeatColumnX), 0,
                Mathf.Clamp(local.z + SeatApproachAhead, Banked(ship) ? -3.7f : 2.2f, 7.6f)));
        }

        /// <summary>
        /// A box in ship space: |x| &lt; 1.7, z between 1.9 (or -5.5 when banked) and 7.6, and |y|
        /// under the ladder width of 0.6.
        /// </summary>
        internal static bool InBoardingArea(Transform ship, Vector3 position)
        {
            var local = ship.InverseTransformPoint(position);
            return Mathf.Abs(local.x) < 1.7f && local.z > (Banked(ship) ? -5.5f : 1.9f)
                   && local.z < 7.6f && Mathf.Abs(local.y) < LadderLinkWidth;
        }

        /// <summary>
        /// Rows run from the lowest z up, left column then right. A row is rejected when any
        /// occupied slot lies more than 0.4 m beyond it in z, or sits within 1.12 m. Example on a
        /// level ship: the first slot takes (-.65, 2.7), the second (.65, 2.7), the third (-.65,
        /// 4.0). The candidate must be reachable from the approach through its seat approach point.
        /// </summary>
        internal static bool TryBoardingSlot(Transform ship, Transform actor, Vector3 approach,
            IReadOnlyList<Vector3> occupied, int mask, out Vector3 position)
        {
            // The first row's centre is preset, so position holds a point even when the method
            // returns false.
            position = ship.TransformPoint(new Vector3(0, .1f, (Banked(ship) ? BankedBoardingRows : BoardingRows)[0]));
            var rows = Banked(ship) ? BankedBoardingRows : BoardingRows;
            for (var row = rows.Length - 1; row >= 0; row--)
            {
                for (var column = 0; column < 2; column++)
                {
                    if (!BlacksiteLandingGeometry.TryFloorNav(ship.TransformPoint(new Vector3(
                            column == 0 ? -.65f : SeatColumnX, .1f, rows[row])), mask, out var nav, .3f) ||
                        Mathf.Abs(ship.InverseTransformPoint(nav).y) > .15f) continue;
                    var beside = true;
                    for (var i = 0; i < occupied.Count && beside; i++)
                    {
                        if (ship.InverseTransformPoint(occupied[i]).z > rows[row] + .4f) beside = false;
                        if (Vector3.ProjectOnPlane(occupied[i] - nav, Vector3.up).magnitude
                            < 1.12f) beside = false;
                    }

                    if (!beside) continue;
                    if (!BlacksitePhysicalStep.CanOccupy(actor, nav, mask)) continue;
                    var approachPoint = SeatApproach(ship, nav);
                    if (BlacksiteLandingGeometry.WalkRoute(actor, approach, approachPoint, mask, out _,
                            out _) && BlacksiteLandingGeometry.WalkRoute(actor, approachPoint, nav, mask,
                        out _, out _))
                    {
                        position = nav + Vector3.up * .02f;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// A hover ladder uses one direct walk to the mount. Otherwise all four clearance variants
        /// are tried and the one with the fewest walked metres wins. The reason kept is the last
        /// one a failing variant reported.
        /// </summary>
        internal static bool TryLadderGroundRoute(Vector3 origin, Quaternion rotation, Transform actor,
            Vector3 from, in BlacksiteLandingAccess access, int mask, out Vector3[] ground, out string reason)
        {
            ground = null;
            reason = "no ground approach to ladder";
            var best = float.PositiveInfinity;
            if (access.Hover)
                return BlacksiteLandingGeometry.WalkRoute(actor, from,
                    origin + rotation * access.LadderMountLocal, mask, out ground, out reason);
            for (var i = 0; i < LadderRouteClearances.Length; i++)
            {
                if (TryLadderGroundRouteVariant(origin, rotation, actor, from, access, mask, i,
                        out var variant, out var metres, out var variantReason))
                {
                    if (metres < best)
                    {
                        ground = variant;
                        best = metres;
                    }
                }
                else if (variantReason != null) reason = variantReason;
            }

            // Fails only when no variant produced a route.
            if (ground == null) return false;
            reason = null;
            return true;
        }

        /// <summary>
        /// Builds waypoints from the start to the ladder mount, walks each leg with a ship
        /// footprint blocker and merges the corners. Variant index picks the clearance. Grounding
        /// failures return false with a null reason, which leaves the caller's earlier reason in
        /// place.
        /// </summary>
        internal static bool TryLadderGroundRouteVariant(Vector3 origin, Quaternion rotation,
            Transform actor, Vector3 from, in BlacksiteLandingAccess access, int mask, int variant,
            out Vector3[] ground, out float metres, out string reason)
        {
            ground = null;
            metres = 0;
            reason = null;
            var clearance = LadderRouteClearances[variant];
            var target = origin + rotation * access.LadderMountLocal;
            var points = new List<Vector3> { from };
            if (clearance > 0)
            {
                // Detour x in ship space: the mount's x pushed outward by the clearance in the
                // ladder's outward direction.
                var outward = access.LadderMountLocal.x + access.LadderOutward * clearance;
                // Two detour waypoints: first at local z 15 + clearance, then level with the
                // mount. Clearance 1.8 gives z 16.8, then the mount z. Each is grounded with a 5 m
                // probe.
                foreach (var local in new[] { 15 + clearance, access.LadderMountLocal.z })
                {
                    if (!BlacksiteLandingGeometry.Ground(
                            origin + rotation * new Vector3(outward, access.LadderMountLocal.y, local),
                            5, mask, null, out var p)) return false;
                    points.Add(p.point);
                }
            }

            points.Add(target);
            // The blocker test turns world points into ship-local space through this inverse
            // rotation before checking the hull footprint with a 0.3 m margin.
            var inverse = Quaternion.Inverse(rotation);
            var route = new List<Vector3>();
            for (var i = 1; i < points.Count; i++)
            {
                // Detour variants pass both leg ends as extra corner points; the direct variant
                // passes none.
                var leg = new BlacksiteLandingGeometry.RouteCheck(actor, points[i - 1], points[i], mask,
                    float.PositiveInfinity,
                    p => BlacksiteHullBlockers.InsideFootprint(inverse * (p - origin), .3f),
                    clearance > 0 ? new[] { points[i - 1], points[i] } : null,
                    -9, LadderLinkWidth);
                while (!leg.Complete) leg.Advance(24);
                if (!leg.Success)
                {
                    reason = leg.Reason;
                    return false;
                }

                // Walked metres add up across legs, and TryLadderGroundRoute compares these totals
                // between variants.
                metres += leg.WalkedMetres;
                foreach (var point in leg.Corners)
                    if (route.Count == 0 || Vector3.Distance(route[route.Count - 1], point) > .02f)
                        route.Add(point);
            }

            ground = route.ToArray();
            return true;
        }

        internal static bool TryEgressSlots(Transform ship, Vector3 exit, int count, int mask,
            out Vector3[] positions, out string reason) =>
            TryEgressSlots(ship.rotation, exit, count, mask, out positions, out reason);

        /// <summary>
        /// Slots alternate left and right of the exit at 0.85 m. Integer division sets the forward
        /// offset 1 + ((count-1)/2 - i/2) * 1.3. With count 4, slots 0 and 1 sit 2.3 m ahead and
        /// slots 2 and 3 sit 1 m ahead. A count of 0 returns an empty array and true.
        /// </summary>
        internal static bool TryEgressSlots(Quaternion rotation, Vector3 exit, int count, int mask,
            out Vector3[] positions, out string reason)
        {
            positions = new Vector3[count];
            reason = null;
            for (var i = 0; i < count; i++)
            {
                var slot = exit + rotation * Vector3.right * (i % 2 == 0 ? -.85f : .85f)
                    + rotation * Vector3.forward * (1f + ((count - 1) / 2 - i / 2) * 1.3f);
                // Stops at the first slot without staging; later entries keep their default
                // values.
                if (!TryStagingSlot(exit, slot, mask, out positions[i], out reason)) return false;
            }

            return true;
        }

        /// <summary>
        /// The slot must snap to floor navigation within 0.6 m and be walkable from the exit.
        /// WalkRoute's reason is passed through.
        /// </summary>
        internal static bool TryStagingSlot(Vector3 exit, Vector3 slot, int mask, out Vector3 position,
            out string reason)
        {
            if (BlacksiteLandingGeometry.TryFloorNav(slot, mask, out position, LadderLinkWidth))
                return BlacksiteLandingGeometry.WalkRoute(BlacksitePhysicalStep.ProbeTransform, exit,
                    position, mask, out _, out reason);
            reason = "ground staging slot has no matching physical navigation";
            return false;
        }

        /// <summary>
        /// The deck end is the deck navigation nearest the drop link start within 1.2 m. The lip
        /// end is the grounded LipStep point, which must be ship floor.
        /// </summary>
        internal static bool TryLipEnds(Transform ship, int mask, out Vector3 nav, out Vector3 lip,
            out string reason)
        {
            lip = nav = default;
            if (!NavMesh.SamplePosition(ship.TransformPoint(DropLinkStart), out var hit, 1.2f,
                    DeckAreaMask))
            {
                reason = "no deck navigation within 1.2m of the lip";
                return false;
            }

            if (!BlacksiteLandingGeometry.Ground(
                    ship.TransformPoint(BlacksiteBoardingGeometry.LipStep), LadderLinkWidth, mask, null,
                    out var lipStep) || !IsShipFloor(lipStep.collider))
            {
                reason = "the lip step is not on the ship floor";
                return false;
            }

            nav = hit.position;
            lip = lipStep.point;
            reason = null;
            return true;
        }

        /// <summary>
        /// Outbound walks deck navigation to lip; inbound walks the same corners reversed. The
        /// failure reason includes the horizontal gap between the two ends.
        /// </summary>
        internal static bool TryLipTail(Transform ship, Transform actor, int mask, bool outbound,
            out Vector3 nav, out Vector3 lip, out string reason)
        {
            if (!TryLipEnds(ship, mask, out nav, out lip, out reason)) return false;
            var corners = outbound ? new[] { nav, lip } : new[] { lip, nav };
            if (BlacksiteLandingGeometry.WalkCorners(actor, corners, mask, out reason)) return true;
            reason = string.Format("physical lip tail of {0:0.00}m: {1}", LipNavGap(nav, lip), reason);
            return false;
        }

        /// <summary>
        /// Horizontal distance only; height difference is ignored.
        /// </summary>
        internal static float LipNavGap(Vector3 nav, Vector3 lip)
            => Vector3.ProjectOnPlane(lip - nav, Vector3.up).magnitude;

        /// <summary>
        /// The drop link is added only when deck navigation lies within 1.2 m of the drop link
        /// start. The ladder link goes from the mount up to the ladder top and needs both optional
        /// values plus a sampled top. The returned instances are the only handles to these links.
        /// </summary>
        internal static List<NavMeshLinkInstance> ConnectAccess(Transform ship, Vector3 dropLanding,
            Vector3? ladderMount, Vector3? ladderTopLocal)
        {
            var links = new List<NavMeshLinkInstance>();
            if (NavMesh.SamplePosition(ship.TransformPoint(DropLinkStart), out var drop, 1.2f, DeckAreaMask))
                links.Add(AddOneWayLink(drop.position, dropLanding, DropLinkWidth));
            if (ladderMount != null && ladderTopLocal != null
                                    && TrySampleLadderTop(ship, ladderTopLocal.Value, out var ladderTop))
                links.Add(AddOneWayLink(ladderMount.Value, ladderTop, LadderLinkWidth));
            return links;
        }

        internal static bool TrySampleLadderTop(Transform ship, Vector3 ladderTopLocal, out Vector3 top)
        {
            // Searches 0.8 m around the ladder top, wider than the 0.4 m used by LadderLeg. The
            // out value matters only when this returns true.
            var found = NavMesh.SamplePosition(ship.TransformPoint(ladderTopLocal), out var hit, .8f,
                DeckAreaMask);
            top = hit.position;
            return found;
        }

        /// <summary>
        /// Links use the agent type of NavMesh settings index 0, do not run back the other way and
        /// carry a cost modifier of 1.
        /// </summary>
        internal static NavMeshLinkInstance AddOneWayLink(Vector3 start, Vector3 end, float width)
        {
            var settings = NavMesh.GetSettingsByIndex(0);
            return NavMesh.AddLink(new NavMeshLinkData
                { startPosition = start, endPosition = end, width = width, bidirectional = false,
                    agentTypeID = settings.agentTypeID, costModifier = 1f });
        }

        /// <summary>
        /// Does one step per call; complete=false means call again. Stages: rebuild the shell, copy
        /// 12 nodes at a time, return a cached verdict, start a bake at the given rotation, wait
        /// for it, attach and check aisle and ladder start, advance the ladder leg 12 steps per
        /// call, measure the lip tail and walk door to deck end, then cache and clean up. The
        /// return value is true only when the final reason is null.
        /// </summary>
        internal static bool AdvanceCandidateDeck(Quaternion rotation, in BlacksiteLandingAccess access,
            out bool complete, out string reason, out float lipNavGap)
        {
            using var proofScope = new MoonContractTimingScope("Blacksite.Deck.Proof");
            complete = true;
            reason = "ship geometry not configured";
            lipNavGap = float.NaN;
            var source = BlacksiteLandingGeometry.ShipGeometry;
            if (source == null) return false;
            var watch = Stopwatch.StartNew();
            try
            {
                // A missing shell or a changed ship source discards the old shell, the cache and
                // pending copies. The new root is parked at 10000 on each axis, left inactive and
                // tagged as ship navigation root so IsShipFloor accepts its colliders.
                if (_searchDeck == null || _searchSource != source)
                {
                    using var prepareScope = new MoonContractTimingScope("Blacksite.Deck.PrepareShell");
                    if (_searchDeck != null)
                    {
                        _searchDeck.gameObject.SetActive(false);
                        Object.Destroy(_searchDeck.gameObject);
                    }

                    _searchSource = source;
                    DeckProofs.Clear();
                    SearchCopies.Clear();
                    _searchDeck = CopyGeometryNode(source, null);
                    _searchDeck.name = "BlacksiteDeckSearchProbe";
                    _searchDeck.position = new Vector3(10000, 10000, 10000);
                    _searchDeck.gameObject.SetActive(false);
                    _searchDeck.gameObject.AddComponent<BlacksiteShipNavigationRoot>();
                    complete = false;
                    reason = null;
                    return false;
                }

                // The shell is incomplete until every queued child has been copied; no bake starts
                // before then.
                if (SearchCopies.Count > 0)
                {
                    using var copyScope = new MoonContractTimingScope("Blacksite.Deck.CopyGeometry");
                    for (var i = 0; i < 12 && SearchCopies.Count > 0; i++)
                    {
                        var pair = SearchCopies.Dequeue();
                        CopyGeometryNode(pair.Source, pair.Copy);
                    }

                    complete = false;
                    reason = null;
                    return false;
                }

                {
                    var frame = rotation.eulerAngles;
                    // Key is the rotation's Euler angles at two decimals plus the ladder index; a
                    // cache hit returns with complete still true.
                    var key = frame.ToString("F2") + ":" + access.LadderIndex;
                    if (DeckProofs.TryGetValue(key, out var cached))
                    {
                        reason = cached.Reason;
                        lipNavGap = cached.LipNavGap;
                        return reason == null;
                    }
                    complete = false;
                    reason = null;
                    if (_deckBuild == null)
                    {
                        using var buildScope = new MoonContractTimingScope("Blacksite.Deck.BeginBuild");
                        // The running proof is filed under this key at cleanup, even if later
                        // calls pass a different rotation.
                        _proofKey = key;
                        _proofStage = 0;
                        _proofLipNavGap = float.NaN;
                        _searchDeck.gameObject.SetActive(true);
                        _searchDeck.SetPositionAndRotation(new Vector3(10000, 10000, 10000), rotation);
                        using (new MoonContractTimingScope("Blacksite.Deck.SyncTransforms"))
                        {
                            // The shell has just been activated and rotated, so transforms are
                            // synced before its colliders are collected for the bake.
                            Physics.SyncTransforms();
                        }

                        _deckBuild = BeginBuild(_searchDeck, null, out _proofData);
                        return false;
                    }

                    // While the async bake runs, each call returns incomplete.
                    if (!_deckBuild.isDone) return false;
                    var doorPoint = _searchDeck.Find("DoorApproach").position;
                    // Stage 0 attaches the baked data so NavMesh queries can see it. It then
                    // builds the ladder leg check and walks the aisle synchronously; mask -1
                    // includes every layer. A failure here skips straight to cleanup.
                    if (_proofStage == 0)
                    {
                        using (new MoonContractTimingScope("Blacksite.Deck.Attach"))
                        {
                            _proofInstance = NavMesh.AddNavMeshData(_proofData);
                        }

                        using (new MoonContractTimingScope("Blacksite.Deck.InitialRoutes"))
                        {
                            _proofRoute = LadderLeg(_searchDeck, access, -1, out var why);
                            if (_proofRoute == null)
                            {
                                reason = "search " + why;
                                complete = true;
                            }
                            else if (!TryAisleToDoor(_searchDeck, -1, out why))
                            {
                                reason = "search deck passage: " + why;
                                complete = true;
                            }
                            else
                            {
                                _proofStage = 1;
                                return false;
                            }
                        }
                    }

                    if (!complete)
                    {
                        using (new MoonContractTimingScope("Blacksite.Deck.AdvanceRoute"))
                        {
                            // Advances the current route by 12 steps per call, half the batch used
                            // by the synchronous checks.
                            _proofRoute.Advance(12);
                        }

                        if (!_proofRoute.Complete) return false;
                        if (!_proofRoute.Success)
                        {
                            reason = "search deck passage: " + _proofRoute.Reason;
                            complete = true;
                        }
                        else if (_proofStage == 1)
                        {
                            using (new MoonContractTimingScope("Blacksite.Deck.LipTail"))
                            {
                                if (!TryLipTail(_searchDeck, BlacksitePhysicalStep.ProbeTransform, -1, true,
                                        out var deckEnd, out var lip, out var why))
                                {
                                    reason = "search deck passage: door to lip: " + why;
                                    complete = true;
                                }
                                else
                                {
                                    _proofLipNavGap = LipNavGap(deckEnd, lip);
                                    _proofRoute =
                                        new BlacksiteLandingGeometry.RouteCheck(
                                            BlacksitePhysicalStep.ProbeTransform, doorPoint, deckEnd,
                                            -1);
                                    _proofStage = 2;
                                    return false;
                                }
                            }
                        }
                        else complete = true;
                    }
                    using var cleanupScope = new MoonContractTimingScope("Blacksite.Deck.Cleanup");
                    // Failed proofs are cached too, with their reason. The attached data is then
                    // removed and destroyed and the shell hidden, so the next key starts a fresh
                    // bake.
                    if (DeckProofs.Count < 128)
                        DeckProofs[_proofKey] = (reason, _proofLipNavGap);
                    lipNavGap = _proofLipNavGap;
                    _proofInstance.Remove();
                    Object.Destroy(_proofData);
                    _proofData = null;
                    _deckBuild = null;

                    _proofRoute = null;
                    _searchDeck.gameObject.SetActive(false);
                    Physics.SyncTransforms();
                    return reason == null;
                }
            }
            finally
            {
                // Runs on every exit path, including early returns.
                LastDeckProofMilliseconds = Math.Max(LastDeckProofMilliseconds, watch.Elapsed.TotalMilliseconds);
            }
        }

        /// <summary>
        /// Drops an unfinished proof: cancels a running bake, detaches and destroys its data,
        /// resets stage state and hides the shell. Cached verdicts and the copied shell stay.
        /// </summary>
        internal static void AbandonPendingProof()
        {
            if (_deckBuild == null) return;
            if (!_deckBuild.isDone && _proofData != null) NavMeshBuilder.Cancel(_proofData);
            if (_proofInstance.valid) _proofInstance.Remove();
            if (_proofData != null) Object.Destroy(_proofData);
            _proofData = null;
            _deckBuild = null;

            _proofRoute = null;
            _proofStage = 0;
            _proofKey = null;
            _proofLipNavGap = float.NaN;
            if (_searchDeck != null)
            {
                _searchDeck.gameObject.SetActive(false);
                Physics.SyncTransforms();
            }
        }

        /// <summary>
        /// Copies one node's name and local transform under the parent. A node named
        /// AnimatedShipDoor is copied without colliders or children. Enabled, non-trigger mesh,
        /// box, sphere and capsule colliders are copied; a mesh collider needs a mesh, and other
        /// collider types are skipped. Active children are queued and copied by later calls.
        /// </summary>
        private static Transform CopyGeometryNode(Transform source, Transform parent)
        {
            var node = new GameObject(source.name).transform;
            node.SetParent(parent, false);
            node.localPosition = source.localPosition;
            node.localRotation = source.localRotation;
            node.localScale = source.localScale;
            if (source.name == "AnimatedShipDoor") return node;
            foreach (var source_collider in source.GetComponents<Collider>())
            {
                if (!source_collider.enabled || source_collider.isTrigger) continue;
                if (source_collider is MeshCollider meshCollider && meshCollider.sharedMesh != null)
                {
                    var copy = node.gameObject.AddComponent<MeshCollider>();
                    copy.convex = meshCollider.convex;
                    copy.sharedMesh = meshCollider.sharedMesh;
                }
                else if (source_collider is BoxCollider box)
                {
                    var copy = node.gameObject.AddComponent<BoxCollider>();
                    copy.center = box.center;
                    copy.size = box.size;
                }
                else if (source_collider is SphereCollider sphere)
                {
                    var copy = node.gameObject.AddComponent<SphereCollider>();
                    copy.center = sphere.center;
                    copy.radius = sphere.radius;
                }
                else if (source_collider is CapsuleCollider capsule)
                {
                    var copy = node.gameObject.AddComponent<CapsuleCollider>();
                    copy.center = capsule.center;
                    copy.radius = capsule.radius;
                    copy.height = capsule.height;
                    copy.direction = capsule.direction;
                }
            }

            foreach (Transform child in source)
                if (child.gameObject.activeSelf) SearchCopies.Enqueue((child, node));
            return node;
        }

        /// <summary>
        /// Keeps only yaw, so the deck NavMesh frame stays level while the ship is banked.
        /// </summary>
        private static Quaternion DeckFrame(Quaternion rotation) => Quaternion.Euler(0, rotation.eulerAngles.y, 0);

        /// <summary>
        /// Starts from settings index 0, then uses a 2.8 m tall, 0.45 m radius agent and builds a
        /// height mesh.
        /// </summary>
        private static NavMeshBuildSettings DeckSettings()
        {
            var settings = NavMesh.GetSettingsByIndex(0);
            settings.agentHeight = 2.8f;
            settings.agentRadius = .45f;
            settings.buildHeightMesh = true;
            return settings;
        }

        /// <summary>
        /// Build volume in the data's local frame: centred 2 m up, 50 by 18 by 50 m.
        /// </summary>
        private static readonly Bounds DeckBounds = new Bounds(Vector3.up * 2,
            new Vector3(50, 18, 50));

        /// <summary>
        /// Collects physics colliders on all layers under the root, leaving out the open door's
        /// subtree. Disabled and trigger colliders are removed, and DeckArea is set on every
        /// remaining source, so the result matches DeckAreaMask.
        /// </summary>
        private static List<NavMeshBuildSource> DeckSources(Transform root, Transform openDoor)
        {
            var sources = new List<NavMeshBuildSource>();
            var markups = new List<NavMeshBuildMarkup>();
            if (openDoor != null)
                markups.Add(new NavMeshBuildMarkup { root = openDoor, ignoreFromBuild = true });
            using (new MoonContractTimingScope("Blacksite.Deck.CollectSources"))
            {
                NavMeshBuilder.CollectSources(root, -1, NavMeshCollectGeometry.PhysicsColliders,
                    DeckArea, markups, sources);
            }

            for (var i = sources.Count - 1; i >= 0; i--)
            {
                var source = sources[i];
                if (source.component is Collider collider && (!collider.enabled || collider.isTrigger))
                {
                    sources.RemoveAt(i);
                    continue;
                }

                source.area = DeckArea;
                sources[i] = source;
            }

            return sources;
        }

        /// <summary>
        /// Bakes synchronously at the ship's position with a yaw-only frame.
        /// </summary>
        internal static NavMeshData Build(Transform ship, Transform openDoor) =>
            NavMeshBuilder.BuildNavMeshData(DeckSettings(), DeckSources(ship, openDoor),
                DeckBounds, ship.position, DeckFrame(ship.rotation));

        /// <summary>
        /// Starts an async bake into new data placed at the ship with a yaw-only frame. The caller
        /// keeps the data and must attach it once the operation is done, as AdvanceCandidateDeck
        /// does.
        /// </summary>
        internal static AsyncOperation BeginBuild(Transform ship, Transform openDoor, out NavMeshData data)
        {
            var settings = DeckSettings();
            data = new NavMeshData(settings.agentTypeID)
            {
                position = ship.position,
                rotation = DeckFrame(ship.rotation)
            };
            var sources = DeckSources(ship, openDoor);
            using (new MoonContractTimingScope("Blacksite.Deck.Bake"))
            {
                return NavMeshBuilder.UpdateNavMeshDataAsync(data, settings, sources, DeckBounds);
            }
        }
    }
}
