/*
 * Adds a Harmony postfix to the class's implementation of IHittable.Hit so that successful,
 * positive-force hits on Bundy creatures produce a blood report at a world-space contact point.
 * TargetMethod locates the concrete implementing method through the interface map, and Harmony
 * patches that method. The postfix picks a collider, asks BundyDamageBloodContactResolver for a
 * point and a route label, optionally traces the choice, then passes point, direction and force to
 * ReportDamageBlood. The resolver tries, in order, a ray against the collider, then the closest
 * collider point to the aim ray at body depth, then the bounds.
 */
using System;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using TelviVia.Escalations.Bundy;
using TelviVia.Escalations.Bundy.AI;

namespace TelviVia.Bootstrap
{
    // v81 dispatches creature damage through the exact IHittable.Hit(int, Vector3, PlayerControllerB, bool, int)
    // contract.
    [HarmonyPatch]
    internal static class BundyDamageBloodPatch
    {
        /// <summary>
        /// Order and types must match the Hit signature exactly, or AccessTools.Method finds no
        /// overload and TargetMethod throws.
        /// </summary>
        private static readonly Type[] HitParameterTypes =
        {
            typeof(int),
            typeof(Vector3),
            typeof(PlayerControllerB),
            typeof(bool),
            typeof(int)
        };

        /// <summary>
        /// Harmony calls this to choose the method to patch; throwing here makes patching fail
        /// loudly instead of silently patching nothing.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            MethodInfo interfaceMethod = AccessTools.Method(typeof(IHittable), "Hit", HitParameterTypes);
            if (interfaceMethod == null)
            {
                throw new MissingMethodException("IHittable.Hit(int, Vector3, PlayerControllerB, bool, int)");
            }

            // The interface map pairs InterfaceMethods[i] with TargetMethods[i] by index, so this
            // also finds an explicit interface implementation that a plain name lookup on the
            // class would not.
            InterfaceMapping map = typeof(EnemyAICollisionDetect).GetInterfaceMap(typeof(IHittable));
            for (int i = 0; i < map.InterfaceMethods.Length; i++)
            {
                if (map.InterfaceMethods[i] == interfaceMethod)
                {
                    return map.TargetMethods[i];
                }
            }

            throw new MissingMethodException("EnemyAICollisionDetect's v81 IHittable.Hit implementation was not found.");
        }

        [HarmonyPostfix]
        private static void Postfix(EnemyAICollisionDetect __instance, int force, Vector3 hitDirection, PlayerControllerB playerWhoHit, bool __result)
        {
            // Non-Bundy enemies, or a detector without a main script, fall out here before any
            // other work.
            BundyAIBase bundy = __instance?.mainScript as BundyAIBase;
            if (bundy is null)
            {
                return;
            }

            // A false result means the original Hit did not accept the hit; zero or negative force
            // produces no blood either.
            if (!__result || force <= 0)
            {
                return;
            }

            // When the hit lands on the root itself, use the runtime body collider; otherwise prefer the
            // detector's own collider and fall back to the runtime body.
            Collider detectorBody = __instance.GetComponent<Collider>();
            Collider runtimeBody = bundy.DamageBloodFallbackCollider;
            // The runtime body is chosen only when the detector sits on the Bundy's own root
            // transform and that body exists.
            bool runtimeBodyOwnsPatchedHit = __instance.transform == bundy.transform && runtimeBody != null;
            Collider contactCollider = runtimeBodyOwnsPatchedHit
                ? runtimeBody
                : detectorBody != null ? detectorBody : runtimeBody;
            // Used only by the verbose trace, to show which branch of the collider choice was
            // taken.
            string colliderSource = runtimeBodyOwnsPatchedHit ? "root->runtime-body"
                : detectorBody != null ? "detector" : "runtime-body-fallback";
            Vector3 point = BundyDamageBloodContactResolver.Resolve(
                bundy,
                contactCollider,
                hitDirection,
                playerWhoHit,
                out string route
            );
            if (BundyBloodFXBridge.Verbose)
            {
                // With no collider the trace shows default bounds, that is, zero centre and
                // extents.
                Bounds b = contactCollider != null ? contactCollider.bounds : default;
                string colliderName = contactCollider != null ? contactCollider.name : "<null>";
                string colliderType = contactCollider != null ? contactCollider.GetType().Name : "<null>";
                BundyBloodFXBridge.Trace(
                    "creature contact route=" + route
                    + " detector='" + __instance.name + "'"
                    + " colliderSource=" + colliderSource
                    + " collider='" + colliderName + "'"
                    + " type=" + colliderType
                    + " boundsCenter=" + BundyBloodFXBridge.Format(b.center)
                    + " boundsExtents=" + BundyBloodFXBridge.Format(b.extents)
                    + " point=" + BundyBloodFXBridge.Format(point)
                    + " " + string.Format("dir={0} force={1}.", BundyBloodFXBridge.Format(hitDirection), force)
                );
            }

            bundy.ReportDamageBlood(point, hitDirection, force);
        }
    }

    internal static class BundyDamageBloodContactResolver
    {
        internal static Vector3 Resolve(
            BundyAIBase bundy,
            Collider collider,
            Vector3 hitDirection,
            PlayerControllerB playerWhoHit,
            out string route
        )
        {
            if (collider == null)
            {
                route = "no-collider";
                // Without a collider the point is one unit above the creature's position.
                return bundy.transform.position + Vector3.up;
            }

            Bounds bounds = collider.bounds;

            // The ray accepts real geometry entry but misses when the ray starts inside the body.
            // In that case project the aim ray to the body's depth and take the closest point on the collider.
            Vector3 direction = IsFinite(hitDirection) && hitDirection.sqrMagnitude > 0.0001f
                ? hitDirection.normalized
                : Vector3.forward;
            Vector3 rayOrigin;
            Vector3 rayDirection;
            // With a camera the ray starts at the camera, and an unusable hit direction is
            // replaced by the camera's forward vector.
            Camera hitCamera = playerWhoHit != null ? playerWhoHit.gameplayCamera : null;
            if (hitCamera != null)
            {
                Transform cameraTransform = hitCamera.transform;
                rayOrigin = cameraTransform.position;
                rayDirection = IsFinite(hitDirection) && hitDirection.sqrMagnitude > 0.0001f
                    ? hitDirection.normalized
                    : cameraTransform.forward;
            }
            else if (playerWhoHit != null)
            {
                rayDirection = direction;
                // Without a camera the ray starts 1.6 units above the player's position.
                rayOrigin = playerWhoHit.transform.position + Vector3.up * 1.6f;
            }
            else
            {
                rayDirection = direction;
                // Backing off by the extents magnitude plus one starts the ray outside the bounds;
                // for extents (1,2,2), magnitude 3, the origin lies 4 units before the centre.
                rayOrigin = bounds.center - rayDirection * (bounds.extents.magnitude + 1f);
            }

            if (!IsFinite(rayDirection) || rayDirection.sqrMagnitude <= 0.0001f)
            {
                rayDirection = bounds.center - rayOrigin;
            }

            if (!IsFinite(rayDirection) || rayDirection.sqrMagnitude <= 0.0001f)
            {
                rayDirection = Vector3.forward;
            }

            rayDirection.Normalize();

            Ray ray = new Ray(rayOrigin, rayDirection);
            // Only this collider is tested, up to 1000 units, so other scene geometry cannot block
            // the hit.
            if (collider.Raycast(ray, out RaycastHit hit, 1000f) && IsFinite(hit.point))
            {
                route = "attack-ray";
                return hit.point;
            }

            // Depth is the distance along the ray to the point nearest the bounds centre; origin
            // (0,0,0), direction (0,0,1), centre (1,0,5) gives depth 5 and projection (0,0,5).
            float depth = Vector3.Dot(bounds.center - rayOrigin, rayDirection);
            if (float.IsNaN(depth) || float.IsInfinity(depth) || depth <= 0f)
            {
                // A centre behind the origin would give a negative depth, so the straight-line
                // distance is used instead.
                depth = Vector3.Distance(rayOrigin, bounds.center);
            }

            Vector3 aimProjection = ray.GetPoint(depth);
            Vector3 closest = collider.ClosestPoint(aimProjection);
            if (IsFinite(closest))
            {
                route = "aim-depth-closest";
                return closest;
            }

            // Last resort when the collider query gives a non-finite point; the bounds centre
            // covers even that case.
            Vector3 boundsClosest = bounds.ClosestPoint(aimProjection);
            route = "bounds-closest";
            return IsFinite(boundsClosest) ? boundsClosest : bounds.center;
        }

        /// <summary>
        /// True only when every component is neither NaN nor infinite.
        /// </summary>
        private static bool IsFinite(Vector3 value)
            => !float.IsNaN(value.x) && !float.IsInfinity(value.x)
            && !float.IsNaN(value.y) && !float.IsInfinity(value.y)
            && !float.IsNaN(value.z) && !float.IsInfinity(value.z);
    }
}
