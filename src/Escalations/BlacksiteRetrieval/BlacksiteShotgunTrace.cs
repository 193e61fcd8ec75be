/*
 * Resolves a shotgun blast against targets on one physics layer: Visit sweeps a sphere along the
 * aim, skips duplicates and blocked targets, and reports each remaining target once with a damage
 * tiered by distance. DedicatedFallback is true only for a server without a local client.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    internal static class BlacksiteShotgunTrace
    {
        // Layer 19.
        private const int TargetMask = 1 << 19;

        internal static bool DedicatedFallback(bool server, bool client)
        {
            return server && !client;
        }

        // Every distinct target in the blast cone with a clear line from the muzzle gets
        // one hit, its damage falling off with distance.
        internal static void Visit(Vector3 origin, Vector3 forward, int obstructionMask,
            Func<Collider, int> identity, Action<Collider, int> hit)
        {
            // For a unit forward, the sweep starts 10 units behind the muzzle and runs 15,
            // reaching 5 ahead with a 5-unit radius; trigger colliders count.
            RaycastHit[] hits = Physics.SphereCastAll(
                origin - forward * 10f, 5f, forward, 15f, TargetMask, QueryTriggerInteraction.Collide);
            HashSet<int> visited = new HashSet<int>();

            foreach (RaycastHit candidate in hits)
            {
                int id = identity(candidate.collider);
                // An id of 0 is skipped. Distance 0 marks a collider that overlapped the sphere at
                // its start, where Unity reports no usable hit point.
                if (id == 0 || visited.Contains(id) || candidate.distance == 0f) continue;
                if (Physics.Linecast(origin, candidate.point, obstructionMask, QueryTriggerInteraction.Ignore)) continue;

                float distance = Vector3.Distance(origin, candidate.point);
                // Example: 2 m gives 5, 4 m gives 3, and 7 m gives 2.
                int damage = distance < 3.7f ? 5 : distance < 6f ? 3 : 2;
                // The id is marked only after a clear hit, so a blocked collider doesn't stop
                // another collider of the same target from counting.
                visited.Add(id);
                hit(candidate.collider, damage);
            }
        }
    }
}
