/*
 * Places each soldier of a squad for a squad order. ResolveRole maps a member's index to a
 * tactical role. SelectMovementFormation picks a formation from whether the squad is outside and
 * how much nav mesh room lies around the anchor. BuildMemberOrder turns the order, role and index
 * into a snapped destination, a look target and an arrival radius. Offsets use a local frame where
 * x is to the right of the order's heading and y runs along it. Randomness comes only from hashing
 * the animation seed, so the same inputs always give the same placement, and the class keeps no
 * state.
 */
using System;
using UnityEngine;
using UnityEngine.AI;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    internal static class BlacksiteFormationPlanner
    {
        /// <summary>
        /// Index 1 is tested before the tail roles, so a two-member squad is Leader and Pointman
        /// with no rear guard. With five members the roles run Leader, Pointman, Rifleman, Support,
        /// RearGuard. With four members, index 2 becomes Support. A negative index clamps to
        /// Leader.
        /// </summary>
        internal static BlacksiteSoldierTacticalRole ResolveRole(int memberIndex, int memberCount)
        {
            int index = Mathf.Max(0, memberIndex);
            int count = Mathf.Max(1, memberCount);
            if (index == 0) return BlacksiteSoldierTacticalRole.Leader;
            if (index == 1) return BlacksiteSoldierTacticalRole.Pointman;
            if (count >= 3 && index == count - 1) return BlacksiteSoldierTacticalRole.RearGuard;
            if (count >= 4 && index == count - 2) return BlacksiteSoldierTacticalRole.Support;
            return BlacksiteSoldierTacticalRole.Rifleman;
        }

        internal static BlacksiteFormationKind SelectMovementFormation(bool outside, Vector3 anchor)
        {
            if (outside) return BlacksiteFormationKind.LooseWedge;
            // Indoors, the spread formation is chosen only when the anchor snaps to the nav mesh
            // within 2 units and the nearest edge is at least 2.35 units away. A narrow space or a
            // failed sample falls back to the column.
            if (NavMesh.SamplePosition(anchor, out NavMeshHit sampled, 2f, NavMesh.AllAreas) &&
                NavMesh.FindClosestEdge(sampled.position, out NavMeshHit edge, NavMesh.AllAreas) &&
                Vector3.Distance(sampled.position, edge.position) >= 2.35f)
                return BlacksiteFormationKind.SpreadSecurity;
            return BlacksiteFormationKind.StaggeredColumn;
        }

        internal static BlacksiteMemberOrder BuildMemberOrder(BlacksiteSquadOrder order, BlacksiteSoldierTacticalRole role, int memberIndex, int memberCount, int animationSeed, bool isOperator)
        {
            // The heading is flattened so offsets stay horizontal. A near-vertical or zero heading
            // falls back to world forward.
            Vector3 forward = order.Forward;
            forward.y = 0f;
            if (forward.sqrMagnitude < .001f) forward = Vector3.forward;
            forward.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, forward).normalized;
            Vector2 offset = GetFormationOffset(order.Formation, role, memberIndex, memberCount, isOperator);
            // Each salt gives its own deterministic draw. Jitter reaches up to 0.22 sideways and
            // 0.18 along the heading, in either direction.
            float lateralJitter = SignedUnit(animationSeed, 101) * .22f;
            float forwardJitter = SignedUnit(animationSeed, 113) * .18f;
            Vector3 rawDestination = order.Anchor + right * (offset.x + lateralJitter) + forward * (offset.y + forwardJitter);
            // For tracking and last-known searches, an assigned sweep point replaces the formation
            // slot and is used without snapping.
            bool assignedSearchPathPoint = order.HasAssignedSweepPoint &&
                (order.Kind == BlacksiteSquadOrderKind.TrackDrive || order.Kind == BlacksiteSquadOrderKind.SearchLastKnown);
            // Column slots snap only within 1.25 units and other formations within 2.5. When
            // sampling fails, the unsnapped slot is used.
            float maxNavDistance = order.Formation == BlacksiteFormationKind.StaggeredColumn ||
                                   order.Formation == BlacksiteFormationKind.BoardingColumn
                ? 1.25f
                : 2.5f;
            Vector3 destination = assignedSearchPathPoint
                ? order.AssignedSweepPoint
                : NavMesh.SamplePosition(rawDestination, out NavMeshHit formationSample, maxNavDistance, NavMesh.AllAreas)
                    ? formationSample.position
                    : rawDestination;
            Vector3 lookTarget;
            // Contact, search and recovery orders face the anchor. Otherwise the rear guard looks
            // back, and off-centre non-operators in the spread, stack and diamond formations look
            // outward to their side. Everyone else looks 4 units ahead.
            if (order.ExactContact || order.Kind == BlacksiteSquadOrderKind.SearchLastKnown || order.Kind == BlacksiteSquadOrderKind.RecoverDrive)
                lookTarget = order.Anchor;
            else if (role == BlacksiteSoldierTacticalRole.RearGuard)
                lookTarget = destination - forward * 4f;
            else if ((order.Formation == BlacksiteFormationKind.SpreadSecurity ||
                      order.Formation == BlacksiteFormationKind.InteractionStack ||
                      order.Formation == BlacksiteFormationKind.EscortDiamond) &&
                     Mathf.Abs(offset.x) > .1f && !isOperator)
                lookTarget = destination + forward * 2.5f + right * Mathf.Sign(offset.x) * 3f;
            else
                lookTarget = destination + forward * 4f;

            float arrivalRadius = order.Formation == BlacksiteFormationKind.StaggeredColumn ||
                                  order.Formation == BlacksiteFormationKind.BoardingColumn
                ? .75f
                : 1.15f;
            float priorityReduction = isOperator ? .45f :
                order.Formation == BlacksiteFormationKind.LooseWedge ? 1.35f : .95f;
            return new BlacksiteMemberOrder(order, destination, lookTarget, arrivalRadius, priorityReduction, isOperator);
        }

        internal static Vector3 BuildUncertainSearchPoint(Vector3 center, float uncertaintyRadius, int memberIndex, int animationSeed)
        {
            // Members are spread round the centre by a fixed angle step per index, plus up to 70
            // degrees of seeded turn, at 42 to 92 percent of the radius. For index 2 with both
            // draws at 0.5, the angle is 310 degrees and the distance is 0.67 of the radius. With
            // no nav mesh within 4 units, the centre is returned.
            float radius = Mathf.Max(1.25f, uncertaintyRadius);
            float angle = (memberIndex * 137.50776f + Unit(animationSeed, 149) * 70f) * Mathf.Deg2Rad;
            float distance = radius * Mathf.Lerp(.42f, .92f, Unit(animationSeed, 163));
            Vector3 raw = center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * distance;
            return NavMesh.SamplePosition(raw, out NavMeshHit sample, 4f, NavMesh.AllAreas) ? sample.position : center;
        }

        private static Vector2 GetFormationOffset(BlacksiteFormationKind formation, BlacksiteSoldierTacticalRole role, int memberIndex, int memberCount, bool isOperator)
        {
            if (formation == BlacksiteFormationKind.InteractionStack)
            {
                if (isOperator) return Vector2.zero;
                switch (role) { case BlacksiteSoldierTacticalRole.Pointman: return new Vector2(-1.8f, -1.2f); case BlacksiteSoldierTacticalRole.Rifleman: return new Vector2((memberIndex & 1) == 0 ? -2.7f : 2.7f, -2.2f); case BlacksiteSoldierTacticalRole.RearGuard: return new Vector2(0f, -5.2f); default: return new Vector2(1.8f, -1.5f); }
            }
            // A boarding column reorders members by role first. Slot 0 is centred, even slots step
            // 0.42 left and odd slots 0.42 right, each 1.55 further back, so slot 3 gives (0.42,
            // -4.65).
            if (formation == BlacksiteFormationKind.StaggeredColumn || formation == BlacksiteFormationKind.BoardingColumn)
            {
                int position = formation == BlacksiteFormationKind.BoardingColumn ? BoardingPosition(role, memberIndex) : memberIndex;
                return new Vector2(position == 0 ? 0f : (position & 1) == 0 ? -.42f : .42f, -position * 1.55f);
            }
            // Members are spaced evenly round a full circle, with odd indexes 1.25 further out.
            // With four members, index 1 gives (4.45, 0).
            if (formation == BlacksiteFormationKind.SearchSectors)
            {
                float angle = memberIndex * (360f / Mathf.Max(1, memberCount)) * Mathf.Deg2Rad;
                float sector = 3.2f + (memberIndex % 2) * 1.25f;
                return new Vector2(Mathf.Sin(angle) * sector, Mathf.Cos(angle) * sector);
            }
            if (formation == BlacksiteFormationKind.EscortDiamond)
            {
                switch (role) { case BlacksiteSoldierTacticalRole.Pointman: return new Vector2(0f, 3f); case BlacksiteSoldierTacticalRole.RearGuard: return new Vector2(0f, -3.4f); case BlacksiteSoldierTacticalRole.Rifleman: return new Vector2((memberIndex & 1) == 0 ? -2.5f : 2.5f, 0f); case BlacksiteSoldierTacticalRole.Leader: return new Vector2(-1.35f, -1.4f); case BlacksiteSoldierTacticalRole.Support: return Vector2.zero; }
            }
            // Members fan across a 150 degree arc, shifted 1 unit back. With three members the
            // angles are -75, 0 and 75 degrees, and index 1 at radius 3.8 lands at (0, 2.8). A
            // lone member gets -75 degrees.
            if (formation == BlacksiteFormationKind.SpreadSecurity)
            {
                float angle = (-75f + memberIndex * (150f / Mathf.Max(1, memberCount - 1))) * Mathf.Deg2Rad;
                float radius = 3.0f + (memberIndex % 2) * .8f;
                return new Vector2(Mathf.Sin(angle) * radius, Mathf.Cos(angle) * radius - 1f);
            }
            switch (role)
            {
                case BlacksiteSoldierTacticalRole.Pointman: return new Vector2(0f, 3.2f);
                case BlacksiteSoldierTacticalRole.Leader: return new Vector2(0f, 0f);
                case BlacksiteSoldierTacticalRole.Support: return new Vector2(0f, -2.4f);
                case BlacksiteSoldierTacticalRole.RearGuard: return new Vector2(0f, -4.8f);
                default: return new Vector2((memberIndex & 1) == 0 ? -2.7f : 2.7f, -.8f);
            }
        }

        private static int BoardingPosition(BlacksiteSoldierTacticalRole role, int memberIndex)
        {
            // Riflemen take slot 3 or 4 by index parity. Any role without a case, such as the rear
            // guard, takes the last slot.
            switch (role) { case BlacksiteSoldierTacticalRole.Support: return 0; case BlacksiteSoldierTacticalRole.Pointman: return 1; case BlacksiteSoldierTacticalRole.Leader: return 2; case BlacksiteSoldierTacticalRole.Rifleman: return 3 + (memberIndex & 1); default: return 5; }
        }

        private static float SignedUnit(int seed, int salt) { return Unit(seed, salt) * 2f - 1f; }

        private static float Unit(int seed, int salt)
        {
            unchecked
            {
                // The salt is mixed in so that one seed yields different values per caller. The
                // unchecked block lets the multiplies wrap.
                uint hash = (uint)seed ^ ((uint)salt * 0x9E3779B9u);
                hash = (hash ^ (hash >> 16)) * 0x7feb352du;
                hash = (hash ^ (hash >> 15)) * 0x846ca68bu;
                hash ^= hash >> 16;
                // Dividing the low 24 bits by their maximum puts the result in the range 0 to 1
                // inclusive.
                return (hash & 0x00ffffffu) / 16777215f;
            }
        }
    }
}
