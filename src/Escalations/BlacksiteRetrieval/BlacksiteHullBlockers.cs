using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    /// <summary>
    /// One box that carves navigation around the parked hull, in ship-local space. Fixed boxes are
    /// the hull's own measured plan; the others are measured from the prefab when the ship spawns.
    /// </summary>
    internal readonly struct BlacksiteHullBlockerSpec
    {
        internal readonly string Label;
        internal readonly Vector3 Center;
        internal readonly Vector3 Size;
        internal readonly bool Fixed;

        internal BlacksiteHullBlockerSpec(string label, Vector3 center, Vector3 size, bool @fixed)
        {
            Label = label;
            Center = center;
            Size = size;
            Fixed = @fixed;
        }
    }

    /// <summary>
    /// The hull's navigation carve: the cabin plan from the ground up to the deck, plus the storage
    /// closet measured from its renderers. Footprint tests run in ship-local space against the same
    /// cabin plan that the landing checks measure.
    /// </summary>
    internal static class BlacksiteHullBlockers
    {
        /// <summary>
        /// The cabin plan from the deck down to the ground the feet stand on.
        /// </summary>
        private static readonly BlacksiteHullBlockerSpec[] FixedSpecs =
        {
            new BlacksiteHullBlockerSpec(
                "Hull",
                new Vector3(0f, -BlacksiteLandingGearPolicy.DefaultFootToDeck * 0.5f, BlacksiteLandingGeometry.CabinZ),
                new Vector3(
                    BlacksiteLandingGeometry.CabinHalfWidth * 2f,
                    BlacksiteLandingGearPolicy.DefaultFootToDeck,
                    BlacksiteLandingGeometry.CabinHalfLength * 2f),
                true),
        };

        /// <summary>
        /// A carve always reaches this far below the ground it was measured on, so the navigation
        /// under the box edge is removed too.
        /// </summary>
        private const float GroundSkin = 0.25f;

        internal static IEnumerable<BlacksiteHullBlockerSpec> Specs(Transform ship, Transform storageCloset, List<string> evidence)
        {
            foreach (var spec in FixedSpecs)
            {
                yield return spec;
            }

            if (ship == null || storageCloset == null)
            {
                evidence?.Add("hull blocker StorageCloset: no closet on the ship prefab, none carved.");
                yield break;
            }

            bool measured = false;
            var local = new Bounds();
            foreach (var renderer in storageCloset.GetComponentsInChildren<Renderer>(true))
            {
                var bounds = renderer.bounds;
                if (bounds.size.sqrMagnitude <= 0.000001f)
                {
                    continue;
                }

                // The world box is taken into ship-local space corner by corner.
                for (int corner = 0; corner < 8; corner++)
                {
                    var sign = new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f);
                    var point = ship.InverseTransformPoint(bounds.center + Vector3.Scale(bounds.extents, sign));
                    if (!measured)
                    {
                        local = new Bounds(point, Vector3.zero);
                        measured = true;
                    }
                    else
                    {
                        local.Encapsulate(point);
                    }
                }
            }

            if (!measured)
            {
                evidence?.Add("hull blocker StorageCloset: the closet has no measurable renderer bounds, none carved.");
                yield break;
            }

            evidence?.Add("hull blocker StorageCloset: measured from renderers, localBounds=" + BlacksiteDiagnosticFormat.B(local) + ".");
            yield return new BlacksiteHullBlockerSpec("StorageCloset", local.center, local.size, false);
        }

        /// <summary>
        /// A ship-local point inside the cabin plan grown by margin on every side. Height is not
        /// tested.
        /// </summary>
        internal static bool InsideFootprint(Vector3 local, float margin)
        {
            return Mathf.Abs(local.x) <= BlacksiteLandingGeometry.CabinHalfWidth + margin
                && Mathf.Abs(local.z - BlacksiteLandingGeometry.CabinZ) <= BlacksiteLandingGeometry.CabinHalfLength + margin;
        }

        /// <summary>
        /// A world point inside the footprint of a hull parked at origin with rotation.
        /// </summary>
        internal static bool InsideGroundFootprint(Vector3 origin, Quaternion rotation, Vector3 point, float margin)
        {
            return InsideFootprint(Quaternion.Inverse(rotation) * (point - origin), margin);
        }

        /// <summary>
        /// A ship-local point inside the plan of a fixed carve, known before anything is measured.
        /// </summary>
        internal static bool InsideFixedGroundCarve(Vector3 local)
        {
            foreach (var spec in FixedSpecs)
            {
                if (Mathf.Abs(local.x - spec.Center.x) <= spec.Size.x * 0.5f
                    && Mathf.Abs(local.z - spec.Center.z) <= spec.Size.z * 0.5f)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Stretches the obstacle from the top of its box down to the ground under the parked
        /// ship, so the carve meets the navigation wherever the feet settled. Without ground under
        /// it the box keeps its planned height.
        /// </summary>
        internal static void ConfigureGroundObstacle(Transform ship, NavMeshObstacle obstacle, BlacksiteHullBlockerSpec spec)
        {
            if (ship == null || obstacle == null)
            {
                return;
            }

            float top = spec.Center.y + spec.Size.y * 0.5f;
            float bottom = spec.Center.y - spec.Size.y * 0.5f;
            int mask = StartOfRound.Instance != null
                ? StartOfRound.Instance.collidersAndRoomMaskAndDefault
                : -1;
            var expected = ship.TransformPoint(new Vector3(spec.Center.x, -BlacksiteLandingGearPolicy.DefaultFootToDeck, spec.Center.z));
            if (BlacksiteLandingGeometry.Ground(expected, BlacksiteLandingGeometry.MaximumRelief, mask, ship, out var ground))
            {
                bottom = Mathf.Min(bottom, ship.InverseTransformPoint(ground.point).y - GroundSkin);
            }

            obstacle.transform.localPosition = new Vector3(spec.Center.x, (top + bottom) * 0.5f, spec.Center.z);
            obstacle.center = Vector3.zero;
            obstacle.size = new Vector3(spec.Size.x, top - bottom, spec.Size.z);
        }
    }
}
