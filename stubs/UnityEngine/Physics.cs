// Stands in for the Unity engine (UnityEngine): physics components that keep their state, and ray, shape and overlap queries against the scene's colliders by their world bounds (no simulation).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keeps the state of colliders and bodies without simulating anything. Ray, sweep and overlap
    /// queries test the axis-aligned world box of each live collider, built from its local shape
    /// and its transform, rather than the shape itself. A sweep grows each box by the box around
    /// the swept sphere, capsule or box, so a hit can be reported where Unity would find none.
    /// </summary>
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2,
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        private static readonly HashSet<(Collider, Collider)> s_ignored = new HashSet<(Collider, Collider)>();

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Nearest(Cast(origin, Vector3.zero, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Linecast(start, end, out _, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, Vector3.zero, direction, maxDistance, layerMask, queryTriggerInteraction, false).ToArray();
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Cast(origin, Vector3.zero, direction, maxDistance, layerMask, queryTriggerInteraction, false), results);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Nearest(Cast(origin, Vector3.one * radius, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SphereCast(ray.origin, radius, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, Vector3.one * radius, direction, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Cast(origin, Vector3.one * radius, direction, maxDistance, layerMask, queryTriggerInteraction, true), results);

        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Nearest(Cast((point1 + point2) * 0.5f, CapsuleExtents(point1, point2, radius), direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);
        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Cast((point1 + point2) * 0.5f, CapsuleExtents(point1, point2, radius), direction, maxDistance, layerMask, queryTriggerInteraction, true), results);

        public static int BoxCastNonAlloc(Vector3 center, Vector3 halfExtents, Vector3 direction, RaycastHit[] results, Quaternion orientation, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Cast(center, BoxExtents(halfExtents, orientation), direction, maxDistance, layerMask, queryTriggerInteraction, true), results);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlap(c => c.bounds.SqrDistance(position) <= radius * radius, layerMask, queryTriggerInteraction).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Overlap(c => c.bounds.SqrDistance(position) <= radius * radius, layerMask, queryTriggerInteraction), results);
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Overlap(Touches(center, BoxExtents(halfExtents, orientation)), layerMask, queryTriggerInteraction), results);
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Overlap(Touches((point0 + point1) * 0.5f, CapsuleExtents(point0, point1, radius)), layerMask, queryTriggerInteraction), results);

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlap(Touches(center, BoxExtents(halfExtents, orientation)), layerMask, queryTriggerInteraction).Count > 0;
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlap(Touches((start + end) * 0.5f, CapsuleExtents(start, end, radius)), layerMask, queryTriggerInteraction).Count > 0;

        // The colliders a query sees: enabled, with a shape, on an active object in the mask; triggers unless the query
        // ignores them (the engine's global setting, queriesHitTriggers, is true by default).
        internal static List<Collider> Colliders(int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var list = new List<Collider>();
            Collider.s_all.RemoveAll(c => c.m_destroyed);
            foreach (Collider c in Collider.s_all)
            {
                if (!c.enabled || c.m_gameObject == null || !c.m_gameObject.activeInHierarchy) continue;
                if ((layerMask & (1 << c.m_gameObject.layer)) == 0 || (c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore)) continue;
                if (c.LocalBounds().extents != Vector3.zero) list.Add(c);
            }
            return list;
        }

        private static List<Collider> Overlap(Predicate<Collider> touches, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Colliders(layerMask, queryTriggerInteraction).FindAll(touches);

        private static Predicate<Collider> Touches(Vector3 center, Vector3 extents)
        {
            var shape = new Bounds(center, extents * 2f);
            return c => c.bounds.Intersects(shape);
        }

        // A shape is swept as the box around it: a ray against each collider's bounds grown by the box, nearest first.
        // With startOverlaps, colliders that the shape already touches where it starts are hits at distance 0.
        private static List<RaycastHit> Cast(Vector3 origin, Vector3 extents, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction, bool startOverlaps)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f) return hits;
            Vector3 dir = direction.normalized;
            foreach (Collider c in Colliders(layerMask, queryTriggerInteraction))
            {
                Bounds b = c.bounds;
                if (!Enter(b, origin, dir, extents, maxDistance, out float distance, out Vector3 normal)) continue;
                if (distance < 0f)
                {
                    if (startOverlaps) hits.Add(new RaycastHit { point = Vector3.zero, normal = -dir, distance = 0f, collider = c });
                    continue;
                }
                Vector3 at = origin + dir * distance;
                hits.Add(new RaycastHit { point = extents == Vector3.zero ? at : b.ClosestPoint(at), normal = normal, distance = distance, collider = c });
            }
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            return hits;
        }

        // Where a ray from origin along the unit direction enters the bounds grown by extents, within maxDistance; a
        // negative distance when the origin is already inside.
        internal static bool Enter(Bounds b, Vector3 origin, Vector3 dir, Vector3 extents, float maxDistance, out float distance, out Vector3 normal)
        {
            b.extents += extents;
            Vector3 lo = b.min, hi = b.max;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            int axis = -1;
            normal = Vector3.zero;
            distance = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(dir[i]) < 1e-9f)
                {
                    if (origin[i] < lo[i] || origin[i] > hi[i]) return false;
                    continue;
                }
                float t1 = (lo[i] - origin[i]) / dir[i], t2 = (hi[i] - origin[i]) / dir[i];
                if (t1 > t2) { float swap = t1; t1 = t2; t2 = swap; }
                if (t1 > near) { near = t1; axis = i; }
                if (t2 < far) far = t2;
            }
            if (axis < 0 || near > far || far < 0f || near > maxDistance) return false;
            distance = near;
            normal[axis] = dir[axis] > 0f ? -1f : 1f;
            return true;
        }

        private static Vector3 CapsuleExtents(Vector3 point1, Vector3 point2, float radius)
        {
            Vector3 half = point2 - point1;
            return new Vector3(Math.Abs(half.x), Math.Abs(half.y), Math.Abs(half.z)) * 0.5f + Vector3.one * radius;
        }

        // The half size of the box around a turned box; the default (all zero) orientation is no turn.
        private static Vector3 BoxExtents(Vector3 halfExtents, Quaternion orientation)
        {
            if (orientation.x == 0f && orientation.y == 0f && orientation.z == 0f && orientation.w == 0f) return halfExtents;
            Vector3 extents = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                Vector3 axis = Vector3.zero;
                axis[i] = halfExtents[i];
                axis = orientation * axis;
                extents += new Vector3(Math.Abs(axis.x), Math.Abs(axis.y), Math.Abs(axis.z));
            }
            return extents;
        }

        private static bool Nearest(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        private static int Fill<T>(List<T> found, T[] results)
        {
            int n = Math.Min(found.Count, results.Length);
            found.CopyTo(0, results, 0, n);
            return n;
        }

        /// <summary>
        /// Always reports no overlap and gives a zero direction and distance, unlike Unity, which
        /// computes how far two overlapping colliders must move apart.
        /// </summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = 0f;
            return false;
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) { s_ignored.Add((collider1, collider2)); s_ignored.Add((collider2, collider1)); }
            else { s_ignored.Remove((collider1, collider2)); s_ignored.Remove((collider2, collider1)); }
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => s_ignored.Contains((collider1, collider2));

        /// <summary>
        /// Does nothing in this stub because queries read the transforms again on every call; in
        /// Unity it pushes transform changes to the physics scene.
        /// </summary>
        public static void SyncTransforms() { }
    }

    /// <summary>
    /// Has no friction or bounciness settings, unlike Unity's physics material.
    /// </summary>
    public class PhysicMaterial : Object
    {
    }

    public class Collider : Component
    {
        // Every collider made (and copied), in the order they were made: what physics queries look through.
        internal static readonly List<Collider> s_all = new List<Collider>();

        public Collider() => s_all.Add(this);

        public bool enabled { get; set; } = true;
        public PhysicMaterial sharedMaterial { get; set; }
        public LayerMask includeLayers { get; set; }
        public LayerMask excludeLayers { get; set; }
        public int layerOverridePriority { get; set; }
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        // Without a physics scene the collider's box is its local shape placed at the transform.
        public Bounds bounds
        {
            get
            {
                // Computed even when the collider is disabled or its object is inactive, unlike
                // Unity, which returns an empty box in those cases.
                Bounds local = LocalBounds();
                Transform t = transform;
                var b = new Bounds(t.TransformPoint(local.center), Vector3.zero);
                Vector3 e = local.extents;
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(t.TransformPoint(local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return b;
            }
        }

        internal virtual Bounds LocalBounds() => new Bounds(Vector3.zero, Vector3.zero);

        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!enabled || m_gameObject == null || !m_gameObject.activeInHierarchy) return false;
            if (!Physics.Enter(bounds, ray.origin, ray.direction, Vector3.zero, maxDistance, out float distance, out Vector3 normal) || distance < 0f) return false;
            hitInfo = new RaycastHit { point = ray.GetPoint(distance), normal = normal, distance = distance, collider = this };
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds() => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBounds() => new Bounds(center, Vector3.one * (radius * 2f));
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        internal override Bounds LocalBounds()
        {
            Vector3 size = Vector3.one * (radius * 2f);
            size[direction] = Math.Max(height, radius * 2f);
            return new Bounds(center, size);
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override Bounds LocalBounds() => sharedMesh != null ? sharedMesh.bounds : base.LocalBounds();
    }

    [Flags]
    public enum CollisionFlags
    {
        None = 0,
        Sides = 1,
        Above = 2,
        Below = 4,
    }

    // With nothing to collide with, a move goes the whole way.
    public class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;

        internal override Bounds LocalBounds() => new Bounds(center, new Vector3(radius * 2f, Math.Max(height, radius * 2f), radius * 2f));

        /// <summary>
        /// Nothing here sets it, so it stays false; in Unity, Move sets it when the controller
        /// touches ground below.
        /// </summary>
        public bool isGrounded { get; private set; }
        public Vector3 velocity { get; private set; }

        public CollisionFlags Move(Vector3 motion)
        {
            transform.position += motion;
            velocity = Time.deltaTime > 0f ? motion / Time.deltaTime : Vector3.zero;
            return CollisionFlags.None;
        }
    }

    public enum CollisionDetectionMode
    {
        Discrete = 0,
        Continuous = 1,
        ContinuousDynamic = 2,
        ContinuousSpeculative = 3,
    }

    public enum RigidbodyInterpolation
    {
        None = 0,
        Interpolate = 1,
        Extrapolate = 2,
    }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezePositionX = 2,
        FreezePositionY = 4,
        FreezePositionZ = 8,
        FreezeRotationX = 16,
        FreezeRotationY = 32,
        FreezeRotationZ = 64,
        FreezePosition = 14,
        FreezeRotation = 112,
        FreezeAll = 126,
    }

    /// <summary>
    /// Has no local shape, so its bounds have zero extents and every physics query skips it, unlike
    /// Unity, where terrain colliders are hit.
    /// </summary>
    public sealed class TerrainCollider : Collider
    {
    }

    public class Rigidbody : Component
    {
        public float angularDrag { get; set; } = 0.05f;
        public bool detectCollisions { get; set; } = true;
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public RigidbodyConstraints constraints { get; set; }

        // Nothing moves a body in the stand-in unless its velocity is set.
        public bool IsSleeping() => velocity == Vector3.zero && angularVelocity == Vector3.zero;

        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }
    }

    public struct ContactPoint
    {
        public Vector3 normal { get; internal set; }
    }

    public class Collision
    {
        private ContactPoint[] m_contacts = new ContactPoint[0];

        public int contactCount => m_contacts.Length;
        public ContactPoint GetContact(int index) => m_contacts[index];

        public Collider collider { get; internal set; }
        public Vector3 relativeVelocity { get; internal set; }
    }
}
