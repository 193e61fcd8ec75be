// Stands in for the Unity engine (UnityEngine.AI): nav-mesh agents that keep their state, and nav-mesh queries that find nothing.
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
        public Vector3[] corners { get; private set; } = new Vector3[0];
        public NavMeshPathStatus status { get; private set; } = NavMeshPathStatus.PathInvalid;

        public int GetCornersNonAlloc(Vector3[] results)
        {
            int n = Math.Min(results.Length, corners.Length);
            Array.Copy(corners, results, n);
            return n;
        }

        public void ClearCorners()
        {
            corners = new Vector3[0];
            status = NavMeshPathStatus.PathInvalid;
        }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        internal static readonly HashSet<int> s_handles = new HashSet<int>();
        private static int s_nextHandle = 1;

        public static NavMeshDataInstance AddNavMeshData(NavMeshData navMeshData)
        {
            int h = s_nextHandle++;
            s_handles.Add(h);
            return new NavMeshDataInstance { m_Handle = h };
        }

        public static NavMeshLinkInstance AddLink(NavMeshLinkData link)
        {
            int h = s_nextHandle++;
            s_handles.Add(h);
            return new NavMeshLinkInstance { m_Handle = h };
        }

        public static int GetSettingsCount() => 1;

        public static NavMeshBuildSettings GetSettingsByIndex(int index) => new NavMeshBuildSettings
        {
            agentTypeID = 0,
            agentRadius = 0.5f,
            agentHeight = 2f,
            agentClimb = 0.75f,
        };

        public static bool FindClosestEdge(Vector3 sourcePosition, out NavMeshHit hit, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition, distance = float.PositiveInfinity };
            return false;
        }

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter)
            => SamplePosition(sourcePosition, out hit, maxDistance, filter.areaMask);

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, NavMeshQueryFilter filter, NavMeshPath path)
            => CalculatePath(sourcePosition, targetPosition, filter.areaMask, path);

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity), distance = float.PositiveInfinity };
            return false;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.ClearCorners();
            return false;
        }

        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition };
            return false;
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
    }

    // Adding data to the stand-in's nav mesh registers it; queries still find nothing.
    public struct NavMeshDataInstance
    {
        internal int m_Handle;
        public bool valid => m_Handle != 0 && NavMesh.s_handles.Contains(m_Handle);
        public void Remove() => NavMesh.s_handles.Remove(m_Handle);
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
        public void Remove() => NavMesh.s_handles.Remove(m_Handle);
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
        public static void CollectSources(Transform root, int includedLayerMask, NavMeshCollectGeometry geometry, int defaultArea, List<NavMeshBuildMarkup> markups, List<NavMeshBuildSource> results)
        {
            results.Clear();
        }

        public static NavMeshData BuildNavMeshData(NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources, Bounds localBounds, Vector3 position, Quaternion rotation)
            => new NavMeshData(buildSettings.agentTypeID) { position = position, rotation = rotation };

        public static AsyncOperation UpdateNavMeshDataAsync(NavMeshData data, NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources, Bounds localBounds)
            => new AsyncOperation();

        public static void Cancel(NavMeshData data) { }
    }

    public sealed class NavMeshAgent : Behaviour
    {
        private Vector3 m_destination;

        public int agentTypeID { get; set; }
        public int areaMask { get; set; } = -1;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float baseOffset { get; set; }
        public bool updatePosition { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public bool autoBraking { get; set; } = true;
        public bool autoTraverseOffMeshLink { get; set; } = true;
        public Vector3 desiredVelocity => Vector3.zero;
        public Vector3 steeringTarget => transform.position;
        public bool isOnOffMeshLink => false;
        public OffMeshLinkData currentOffMeshLinkData => default;
        public NavMeshPathStatus pathStatus => NavMeshPathStatus.PathInvalid;
        public NavMeshPath path { get; set; } = new NavMeshPath();

        public Vector3 nextPosition
        {
            get => transform.position;
            set { if (updatePosition) transform.position = value; }
        }

        public bool SetPath(NavMeshPath path) => false;
        public void CompleteOffMeshLink() { }
        public int avoidancePriority { get; set; } = 50;
        public ObstacleAvoidanceType obstacleAvoidanceType { get; set; } = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
        public Object navMeshOwner => null;
        public Vector3 pathEndPosition => transform.position;

        public float speed { get; set; } = 3.5f;
        public float acceleration { get; set; } = 8f;
        public float angularSpeed { get; set; } = 120f;
        public float stoppingDistance { get; set; }
        public bool isStopped { get; set; }
        public Vector3 velocity { get; set; }
        public bool isOnNavMesh => false;
        public bool hasPath => false;
        public bool pathPending => false;
        public float remainingDistance => 0f;

        public Vector3 destination
        {
            get => m_destination;
            set => SetDestination(value);
        }

        public bool SetDestination(Vector3 target)
        {
            m_destination = target;
            return isOnNavMesh;
        }

        public bool Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            return isOnNavMesh;
        }

        public void ResetPath() { }

        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path)
        {
            path.ClearCorners();
            return false;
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

    public sealed class OffMeshLink : Behaviour
    {
        public Transform startTransform { get; set; }
        public Transform endTransform { get; set; }
        public int area { get; set; }
    }

    public sealed class NavMeshObstacle : Behaviour
    {
        public NavMeshObstacleShape shape { get; set; } = NavMeshObstacleShape.Box;
        public bool carving { get; set; }
        public bool carveOnlyStationary { get; set; } = true;
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 1f;
    }
}
