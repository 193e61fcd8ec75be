// Stands in for the Unity engine (UnityEngine.AI): a nav mesh on the tops of the scene's solid colliders and of the nav data built at run time, by area, straight-line paths over it and its links, and agents that walk them each frame.
using System;
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public float distance { get; set; }
        public bool hit { get; set; }
    }

    public enum NavMeshPathStatus
    {
        PathComplete = 0,
        PathPartial = 1,
        PathInvalid = 2,
    }

    public sealed class NavMeshPath
    {
        public Vector3[] corners { get; internal set; } = new Vector3[0];
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;

        // The corners where an off-mesh link starts (the next corner is where it ends).
        internal List<int> links = new List<int>();

        public int GetCornersNonAlloc(Vector3[] results)
        {
            int n = Math.Min(results.Length, corners.Length);
            Array.Copy(corners, results, n);
            return n;
        }

        public void ClearCorners()
        {
            corners = new Vector3[0];
            links = new List<int>();
            status = NavMeshPathStatus.PathInvalid;
        }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        internal static readonly HashSet<int> s_handles = new HashSet<int>();
        internal static readonly Dictionary<int, NavMeshData> s_data = new Dictionary<int, NavMeshData>();
        internal static readonly Dictionary<int, NavMeshLinkData> s_links = new Dictionary<int, NavMeshLinkData>();
        private static int s_nextHandle = 1;

        public static NavMeshDataInstance AddNavMeshData(NavMeshData navMeshData)
        {
            int h = s_nextHandle++;
            s_handles.Add(h);
            s_data[h] = navMeshData;
            return new NavMeshDataInstance { m_Handle = h };
        }

        public static NavMeshLinkInstance AddLink(NavMeshLinkData link)
        {
            int h = s_nextHandle++;
            s_handles.Add(h);
            s_links[h] = link;
            return new NavMeshLinkInstance { m_Handle = h };
        }

        /// <summary>
        /// Always one agent type here; Unity returns the number of agent types set up in the
        /// project.
        /// </summary>
        public static int GetSettingsCount() => 1;

        /// <summary>
        /// The index is ignored, so every index gives these humanoid settings; Unity gives the
        /// settings of the agent type at that index.
        /// </summary>
        public static NavMeshBuildSettings GetSettingsByIndex(int index) => new NavMeshBuildSettings
        {
            agentTypeID = 0,
            agentRadius = 0.5f,
            agentHeight = 2f,
            agentClimb = 0.75f,
        };

        // How far a path's ends, and an agent, may stand from the surface and still be on it (about an agent's height).
        internal const float Reach = 2f;
        private const float Climb = 0.75f;
        private const float WalkStep = 0.25f;

        public static bool FindClosestEdge(Vector3 sourcePosition, out NavMeshHit hit, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition, distance = float.PositiveInfinity };
            List<Bounds> tops = Surface(areaMask);
            if (!Sample(tops, sourcePosition, float.PositiveInfinity, out Vector3 on, out _, out Bounds face)) return false;
            // The nearest side of the face that does not carry on onto another face at the same height.
            Vector3 lo = face.min, hi = face.max;
            var sides = new[]
            {
                (new Vector3(lo.x, on.y, on.z), Vector3.left), (new Vector3(hi.x, on.y, on.z), Vector3.right),
                (new Vector3(on.x, on.y, lo.z), Vector3.back), (new Vector3(on.x, on.y, hi.z), Vector3.forward),
            };
            foreach ((Vector3 edge, Vector3 outward) in sides)
            {
                float distance = Vector3.Distance(on, edge);
                if (distance >= hit.distance || Below(tops, edge + outward * 0.05f, on.y).HasValue) continue;
                hit = new NavMeshHit { position = edge, distance = distance, hit = true };
            }
            return hit.hit;
        }

        /// <summary>
        /// The filter's agentTypeID is ignored here and only its area mask counts; Unity also
        /// limits the query to that agent type's nav mesh.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter)
            => SamplePosition(sourcePosition, out hit, maxDistance, filter.areaMask);

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, NavMeshQueryFilter filter, NavMeshPath path)
            => CalculatePath(sourcePosition, targetPosition, filter.areaMask, path);

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            if (Sample(Surface(areaMask), sourcePosition, maxDistance, out Vector3 on, out float distance, out _))
            {
                hit = new NavMeshHit { position = on, distance = distance, hit = true };
                return true;
            }
            hit = new NavMeshHit { position = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity), distance = float.PositiveInfinity };
            return false;
        }

        // A straight path: complete when the line between the two ends stays on the surface up to the end's face; else
        // the shortest way over one link (walk to its start, cross it, walk on from its end); else partial up to where
        // the line leaves the surface.
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            // Unity searches the mesh's polygons and can bend a path round holes and walls over
            // many corners; here a path has two corners, or four when it crosses one link.
            path.ClearCorners();
            List<Bounds> tops = Surface(areaMask);
            if (!Sample(tops, sourcePosition, Reach, out Vector3 start, out _, out _) || !Sample(tops, targetPosition, Reach, out Vector3 end, out _, out _)) return false;
            bool complete = Reaches(tops, start, end, out Vector3 reached);
            path.corners = new[] { start, complete ? end : reached };
            if (!complete && OverLink(tops, start, end, out Vector3[] corners))
            {
                path.corners = corners;
                path.links.Add(1);
                complete = true;
            }
            path.status = complete ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathPartial;
            return true;
        }

        private static bool Reaches(List<Bounds> tops, Vector3 start, Vector3 end, out Vector3 reached)
            => Walk(tops, start, end, out reached) && Math.Abs(reached.y - end.y) <= Climb;

        private static bool OverLink(List<Bounds> tops, Vector3 start, Vector3 end, out Vector3[] corners)
        {
            corners = null;
            float best = float.PositiveInfinity;
            foreach (NavMeshLinkData link in s_links.Values)
            {
                for (int way = 0; way < (link.bidirectional ? 2 : 1); way++)
                {
                    Vector3 from = way == 0 ? link.startPosition : link.endPosition, to = way == 0 ? link.endPosition : link.startPosition;
                    if (!Sample(tops, from, Reach, out from, out _, out _) || !Sample(tops, to, Reach, out to, out _, out _)) continue;
                    if (!Reaches(tops, start, from, out _) || !Reaches(tops, to, end, out _)) continue;
                    // Links are ranked by straight length alone, and the link's costModifier,
                    // width and agentTypeID play no part here; Unity counts the cost modifier in
                    // the path's cost.
                    float length = Vector3.Distance(start, from) + Vector3.Distance(from, to) + Vector3.Distance(to, end);
                    if (length >= best) continue;
                    best = length;
                    corners = new[] { start, from, to, end };
                }
            }
            return corners != null;
        }

        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            List<Bounds> tops = Surface(areaMask);
            if (!Sample(tops, sourcePosition, Reach, out Vector3 start, out _, out _))
            {
                hit = new NavMeshHit { position = sourcePosition, hit = true };
                return true;
            }
            bool clear = Walk(tops, start, targetPosition, out Vector3 reached);
            hit = new NavMeshHit { position = reached, distance = Vector3.Distance(start, reached), hit = !clear };
            return !clear;
        }

        // The walkable surface in the mask's areas: the faces baked into the added nav data, each in its source's area,
        // and the top face of every other solid collider on an active object of the scene, in its area 0 (what the
        // network spawns at run time, enemies, items, props, is not part of the scene's baked surface).
        private static List<Bounds> Surface(int areaMask)
        {
            var tops = new List<Bounds>();
            var baked = new HashSet<Collider>();
            foreach (NavMeshData data in s_data.Values)
            {
                if (data == null) continue;
                foreach ((Collider source, Bounds top, int area) in data.m_faces)
                {
                    baked.Add(source);
                    if ((areaMask & (1 << area)) != 0) tops.Add(top);
                }
            }
            if ((areaMask & 1) == 0) return tops;
            // Unity walks only on baked or added nav data; here, whenever area 0 is in the mask,
            // the other solid colliders the physics query returns are walkable too, unless they
            // sit under a network object, with no bake needed.
            foreach (Collider c in Physics.Colliders(Physics.AllLayers, QueryTriggerInteraction.Ignore))
                if (!baked.Contains(c) && !Spawned(c)) tops.Add(c.bounds);
            return tops;
        }

        private static bool Spawned(Collider c)
        {
            for (Transform t = c.transform; t != null; t = t.parent)
                foreach (Component k in t.gameObject.m_components)
                    if (k.GetType().FullName == "Unity.Netcode.NetworkObject") return true;
            return false;
        }

        private static bool Sample(List<Bounds> tops, Vector3 source, float maxDistance, out Vector3 on, out float distance, out Bounds face)
        {
            on = source;
            face = default;
            distance = float.PositiveInfinity;
            foreach (Bounds b in tops)
            {
                Vector3 lo = b.min, hi = b.max;
                var point = new Vector3(Mathf.Clamp(source.x, lo.x, hi.x), hi.y, Mathf.Clamp(source.z, lo.z, hi.z));
                float d = Vector3.Distance(source, point);
                if (d < distance) { distance = d; on = point; face = b; }
            }
            return distance <= maxDistance;
        }

        // The height of the face under the point nearest to the given height, within a climb of it.
        private static float? Below(List<Bounds> tops, Vector3 point, float height)
        {
            float? best = null;
            foreach (Bounds b in tops)
            {
                Vector3 lo = b.min, hi = b.max;
                if (point.x < lo.x || point.x > hi.x || point.z < lo.z || point.z > hi.z || Math.Abs(hi.y - height) > Climb) continue;
                if (best == null || Math.Abs(hi.y - height) < Math.Abs(best.Value - height)) best = hi.y;
            }
            return best;
        }

        // Walks the straight line from a point on the surface toward the target's x and z, face to face (each within a
        // climb of the last); reached is the last point on the surface.
        private static bool Walk(List<Bounds> tops, Vector3 start, Vector3 target, out Vector3 reached)
        {
            reached = start;
            var flat = new Vector3(target.x - start.x, 0f, target.z - start.z);
            int steps = Mathf.CeilToInt(flat.magnitude / WalkStep);
            for (int i = 1; i <= steps; i++)
            {
                Vector3 point = start + flat * ((float)i / steps);
                float? height = Below(tops, point, reached.y);
                if (height == null) return false;
                reached = new Vector3(point.x, height.Value, point.z);
            }
            return true;
        }
    }

    public struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }
        public int areaMask { get; set; }
    }

    public struct NavMeshBuildSettings
    {
        public int agentTypeID { get; set; }
        public float agentRadius { get; set; }
        public float agentHeight { get; set; }
        public float agentClimb { get; set; }
        public bool buildHeightMesh { get; set; }
    }

    public enum NavMeshCollectGeometry
    {
        RenderMeshes = 0,
        PhysicsColliders = 1,
    }

    public struct NavMeshBuildSource
    {
        public int area { get; set; }
        public Component component { get; set; }
    }

    public struct NavMeshBuildMarkup
    {
        public bool ignoreFromBuild { get; set; }
        public Transform root { get; set; }
    }

    public sealed class NavMeshData : Object
    {
        public NavMeshData(int agentTypeID) { }

        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;

        // What the last build baked: the top face of each source collider, where it stood, with the source's area.
        internal readonly List<(Collider Source, Bounds Top, int Area)> m_faces = new List<(Collider, Bounds, int)>();

        internal void Bake(List<NavMeshBuildSource> sources)
        {
            m_faces.Clear();
            foreach (NavMeshBuildSource source in sources)
                if (source.component is Collider c && c.bounds.extents != Vector3.zero) m_faces.Add((c, c.bounds, source.area));
        }
    }

    // Adding data to the stand-in's nav mesh puts its baked faces on the surface until the instance is removed.
    public struct NavMeshDataInstance
    {
        internal int m_Handle;
        public bool valid => m_Handle != 0 && NavMesh.s_handles.Contains(m_Handle);
        public void Remove()
        {
            NavMesh.s_handles.Remove(m_Handle);
            NavMesh.s_data.Remove(m_Handle);
        }
    }

    public struct NavMeshLinkData
    {
        public Vector3 startPosition { get; set; }
        public Vector3 endPosition { get; set; }
        public float costModifier { get; set; }
        public bool bidirectional { get; set; }
        public float width { get; set; }
        public int agentTypeID { get; set; }
    }

    public struct NavMeshLinkInstance
    {
        internal int m_Handle;
        public bool valid => m_Handle != 0 && NavMesh.s_handles.Contains(m_Handle);
        public void Remove()
        {
            NavMesh.s_handles.Remove(m_Handle);
            NavMesh.s_links.Remove(m_Handle);
        }
    }

    public struct OffMeshLinkData
    {
        public bool valid { get; internal set; }
        public bool activated { get; internal set; }
        public Vector3 startPos { get; internal set; }
        public Vector3 endPos { get; internal set; }
        public Object owner { get; internal set; }
        public OffMeshLink offMeshLink { get; internal set; }
    }

    public static class NavMeshBuilder
    {
        // The colliders under the root on active objects in the included layers, each a source in the default area,
        // except those under a markup root that is ignored from the build.
        public static void CollectSources(Transform root, int includedLayerMask, NavMeshCollectGeometry geometry, int defaultArea, List<NavMeshBuildMarkup> markups, List<NavMeshBuildSource> results)
        {
            results.Clear();
            // Colliders are gathered whatever the geometry argument says, and markups can only
            // exclude; in Unity RenderMeshes gathers meshes instead, and a markup can also set an
            // area.
            foreach (Collider c in root.GetComponentsInChildren<Collider>())
            {
                if ((includedLayerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (markups.Exists(m => m.ignoreFromBuild && m.root != null && (c.transform == m.root || c.transform.IsChildOf(m.root)))) continue;
                results.Add(new NavMeshBuildSource { area = defaultArea, component = c });
            }
        }

        public static NavMeshData BuildNavMeshData(NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources, Bounds localBounds, Vector3 position, Quaternion rotation)
        {
            // The settings' radius, height and climb and the local bounds are ignored here, so
            // every source's top face is kept whole; Unity's bake clips to the bounds and shapes
            // the surface to the agent.
            var data = new NavMeshData(buildSettings.agentTypeID) { position = position, rotation = rotation };
            data.Bake(sources);
            return data;
        }

        // The stand-in bakes at once, so the operation is finished when it is handed out.
        public static AsyncOperation UpdateNavMeshDataAsync(NavMeshData data, NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources, Bounds localBounds)
        {
            data.Bake(sources);
            return new AsyncOperation();
        }

        /// <summary>
        /// Does nothing here, as the update has already run; Unity stops an update still in
        /// progress.
        /// </summary>
        public static void Cancel(NavMeshData data) { }
    }

    // An agent stands on the stand-in's nav mesh and walks its path's corners in straight lines at its speed, once a
    // frame (EngineLoop), with no avoidance. At a link's start it stays on the link until the link is completed: at
    // once when it traverses links itself, else by CompleteOffMeshLink.
    public sealed class NavMeshAgent : Behaviour
    {
        private Vector3 m_destination;
        private Vector3 m_position;
        private bool m_onNavMesh;
        private Vector3[] m_corners;
        private List<int> m_links = new List<int>();
        private int m_corner;
        private NavMeshPathStatus m_status = NavMeshPathStatus.PathComplete;
        private bool m_onLink;
        private Vector3 m_linkStart, m_linkEnd;

        public int agentTypeID { get; set; }
        public int areaMask { get; set; } = -1;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float baseOffset { get; set; }
        public bool updatePosition { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public bool autoBraking { get; set; } = true;
        public bool autoTraverseOffMeshLink { get; set; } = true;
        public bool isOnOffMeshLink => m_onLink && isOnNavMesh;
        public OffMeshLinkData currentOffMeshLinkData => m_onLink
            ? new OffMeshLinkData { valid = true, activated = true, startPos = m_linkStart, endPos = m_linkEnd }
            : default;
        public NavMeshPathStatus pathStatus => m_status;

        public Vector3 desiredVelocity
            => hasPath && !isStopped && remainingDistance > stoppingDistance ? (steeringTarget - m_position).normalized * speed : Vector3.zero;

        public Vector3 steeringTarget => hasPath ? m_corners[Math.Min(m_corner, m_corners.Length - 1)] : transform.position;

        public NavMeshPath path
        {
            get => new NavMeshPath { corners = hasPath ? (Vector3[])m_corners.Clone() : new Vector3[0], links = new List<int>(m_links), status = m_status };
            set => SetPath(value);
        }

        public Vector3 nextPosition
        {
            get => m_onNavMesh && !updatePosition ? m_position + Vector3.up * baseOffset : transform.position;
            set
            {
                m_position = value - Vector3.up * baseOffset;
                if (updatePosition) transform.position = value;
            }
        }

        public bool SetPath(NavMeshPath path)
        {
            if (path == null || path.status == NavMeshPathStatus.PathInvalid || path.corners.Length == 0) return false;
            Follow(path);
            return true;
        }

        public void CompleteOffMeshLink()
        {
            if (!m_onLink) return;
            m_onLink = false;
            m_position = m_linkEnd;
            if (updatePosition) transform.position = m_position + Vector3.up * baseOffset;
            if (hasPath && m_corner >= m_corners.Length) m_corners = null;
        }
        public int avoidancePriority { get; set; } = 50;
        public ObstacleAvoidanceType obstacleAvoidanceType { get; set; } = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
        /// <summary>
        /// Always null here; Unity gives the object that owns the nav mesh under the agent.
        /// </summary>
        public Object navMeshOwner => null;
        public Vector3 pathEndPosition => hasPath ? m_corners[m_corners.Length - 1] : transform.position;

        public float speed { get; set; } = 3.5f;
        public float acceleration { get; set; } = 8f;
        public float angularSpeed { get; set; } = 120f;
        public float stoppingDistance { get; set; }
        public bool isStopped { get; set; }
        public Vector3 velocity { get; set; }
        public bool isOnNavMesh => m_onNavMesh && isActiveAndEnabled;
        public bool hasPath => m_corners != null;
        /// <summary>
        /// Never true here, since SetDestination computes its path at once; in Unity it is true
        /// while a requested path is still being computed.
        /// </summary>
        public bool pathPending => false;

        public float remainingDistance
        {
            get
            {
                if (!hasPath) return 0f;
                float distance = 0f;
                Vector3 from = m_position;
                for (int i = m_corner; i < m_corners.Length; i++)
                {
                    distance += Vector3.Distance(from, m_corners[i]);
                    from = m_corners[i];
                }
                return distance;
            }
        }

        public Vector3 destination
        {
            get => m_destination;
            set => SetDestination(value);
        }

        public bool SetDestination(Vector3 target)
        {
            m_destination = target;
            var found = new NavMeshPath();
            if (!isOnNavMesh || !NavMesh.CalculatePath(From, target, areaMask, found))
            {
                m_status = NavMeshPathStatus.PathInvalid;
                return false;
            }
            Follow(found);
            return true;
        }

        public bool Warp(Vector3 newPosition)
        {
            m_onLink = false;
            transform.position = newPosition;
            ResetPath();
            return Place(newPosition);
        }

        public void ResetPath()
        {
            m_onLink = false;
            m_corners = null;
            velocity = Vector3.zero;
        }

        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path)
            => isOnNavMesh ? NavMesh.CalculatePath(From, targetPosition, areaMask, path) : false;

        // Where a new path starts: on a link, its end.
        private Vector3 From => m_onLink ? m_linkEnd : m_position;

        private void Follow(NavMeshPath found)
        {
            m_corners = (Vector3[])found.corners.Clone();
            m_links = new List<int>(found.links);
            m_corner = 0;
            m_status = found.status;
        }

        // The agent stands on the surface when enabled or warped there, as the engine places it.
        private void OnEnable() => Place(transform.position - Vector3.up * baseOffset);

        private void OnDisable()
        {
            m_onNavMesh = false;
            ResetPath();
        }

        private bool Place(Vector3 position)
        {
            m_onNavMesh = NavMesh.SamplePosition(position, out NavMeshHit hit, NavMesh.Reach, areaMask);
            if (!m_onNavMesh) return false;
            m_position = hit.position;
            if (updatePosition) transform.position = m_position + Vector3.up * baseOffset;
            return true;
        }

        // One frame: the agent follows its transform (when it drives it) onto the surface, then moves along the path
        // toward the next corner, stopping at stoppingDistance from the end and letting the path go on arrival.
        internal void Step(float deltaTime)
        {
            if (m_onLink && autoTraverseOffMeshLink) CompleteOffMeshLink();
            if (m_onLink)
            {
                velocity = Vector3.zero;
                return;
            }
            if (!Place(updatePosition ? transform.position - Vector3.up * baseOffset : m_position) || !hasPath)
            {
                velocity = Vector3.zero;
                return;
            }
            Vector3 from = m_position;
            // Travel is speed times the frame time from the first frame, as acceleration is
            // ignored here; Unity's agent speeds up and slows down at its acceleration.
            float travel = isStopped ? 0f : Math.Min(speed * deltaTime, Math.Max(0f, remainingDistance - stoppingDistance));
            while (travel > 1e-6f && m_corner < m_corners.Length)
            {
                Vector3 to = m_corners[m_corner] - m_position;
                float d = to.magnitude;
                if (d > travel) { m_position += to * (travel / d); travel = 0f; continue; }
                m_position = m_corners[m_corner++];
                travel -= d;
                if (!m_links.Contains(m_corner - 1) || m_corner >= m_corners.Length) continue;
                m_onLink = true;
                m_linkStart = m_position;
                m_linkEnd = m_corners[m_corner++];
                break;
            }
            velocity = deltaTime > 0f ? (m_position - from) / deltaTime : Vector3.zero;
            if (updatePosition) transform.position = m_position + Vector3.up * baseOffset;
            var heading = new Vector3(velocity.x, 0f, velocity.z);
            // The agent faces its heading at once here; Unity turns it no faster than
            // angularSpeed.
            if (updateRotation && heading.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(heading);
            if (m_corner >= m_corners.Length && !m_onLink) m_corners = null;
        }
    }

    public enum NavMeshObstacleShape
    {
        Capsule = 0,
        Box = 1,
    }

    public enum ObstacleAvoidanceType
    {
        NoObstacleAvoidance = 0,
        LowQualityObstacleAvoidance = 1,
        MedQualityObstacleAvoidance = 2,
        GoodQualityObstacleAvoidance = 3,
        HighQualityObstacleAvoidance = 4,
    }

    /// <summary>
    /// Paths here ignore this component and cross only links added through NavMesh.AddLink; in
    /// Unity it joins its two transforms on the nav mesh.
    /// </summary>
    public sealed class OffMeshLink : Behaviour
    {
        public Transform startTransform { get; set; }
        public Transform endTransform { get; set; }
        public int area { get; set; }
    }

    public sealed class NavMeshObstacle : Behaviour
    {
        public NavMeshObstacleShape shape { get; set; } = NavMeshObstacleShape.Box;
        /// <summary>
        /// Obstacles have no effect on the surface or on agents here; in Unity a carving obstacle
        /// cuts a hole in the nav mesh.
        /// </summary>
        public bool carving { get; set; }
        public bool carveOnlyStationary { get; set; } = true;
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 1f;
    }
}
