// Stand-in for UnityEngine.AI: there is no navigation mesh geometry. A NavMeshAgent walks straight at its speed
// toward its destination each frame (after Update), stopping within its stopping distance; NavMesh queries see
// open ground everywhere (SamplePosition returns the point itself); NavMeshBuilder collects sources (colliders or
// meshes under a root, by layer) and records them in the NavMeshData it "builds".
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.AI
{
    public enum ObstacleAvoidanceType { NoObstacleAvoidance, LowQualityObstacleAvoidance, MedQualityObstacleAvoidance, GoodQualityObstacleAvoidance, HighQualityObstacleAvoidance }
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }
    public enum NavMeshCollectGeometry { RenderMeshes, PhysicsColliders }
    public enum NavMeshBuildSourceShape { Mesh, Terrain, Box, Sphere, Capsule, ModifierBox }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int mask { get; set; }
        public bool hit { get; set; }
    }

    public sealed class NavMeshPath
    {
        internal Vector3[] _corners = Array.Empty<Vector3>();
        public Vector3[] corners => (Vector3[])_corners.Clone();
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }

    public struct NavMeshDataInstance
    {
        internal NavMeshData _data;
        public bool valid => _data != null && NavMesh.Added.Contains(_data);
        public Object owner { get; set; }
        public void Remove() { if (_data != null) NavMesh.Added.Remove(_data); }
    }

    public sealed class NavMeshData : Object
    {
        internal readonly List<NavMeshBuildSource> _sources = new();
        public NavMeshData() { }
        public NavMeshData(int agentTypeID) { }
        public Bounds sourceBounds { get; internal set; }
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        internal int _builds;
    }

    public struct NavMeshBuildSettings
    {
        public int agentTypeID { get; set; }
    }

    public struct NavMeshBuildSource
    {
        public NavMeshBuildSourceShape shape { get; set; }
        public Vector3 size { get; set; }
        public int area { get; set; }
        public Object sourceObject { get; set; }
        public Component component { get; set; }
        internal Bounds _bounds;
    }

    public struct NavMeshBuildMarkup
    {
        public bool overrideArea { get; set; }
        public int area { get; set; }
        public bool overrideIgnore { get; set; }
        public bool ignoreFromBuild { get; set; }
        public bool applyToChildren { get; set; }
        public Transform root { get; set; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        internal static readonly List<NavMeshData> Added = new();

        /// <summary>
        /// Succeeds at the given point whatever maxDistance and areaMask are, while Unity's
        /// SamplePosition returns false when no navigation mesh lies within maxDistance.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition, normal = Vector3.up, distance = 0, mask = 1, hit = true };
            return true;
        }
        /// <summary>
        /// Always reports an unobstructed ray (false, with hit.hit false), while Unity's returns
        /// true when the ray reaches the mesh's edge before the target.
        /// </summary>
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            hit = new NavMeshHit { position = targetPosition, normal = Vector3.zero, distance = Vector3.Distance(sourcePosition, targetPosition), mask = 1 };
            return false;
        }
        /// <summary>
        /// Always a complete straight path with two corners, while Unity's can be partial or
        /// invalid and bends around obstacles.
        /// </summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path._corners = new[] { sourcePosition, targetPosition };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }
        public static NavMeshDataInstance AddNavMeshData(NavMeshData navMeshData)
        {
            if (navMeshData != null && !Added.Contains(navMeshData)) Added.Add(navMeshData);
            return new NavMeshDataInstance { _data = navMeshData };
        }
    }

    public static class NavMeshBuilder
    {
        public static void CollectSources(Transform root, int includedLayerMask, NavMeshCollectGeometry geometry, int defaultArea,
            List<NavMeshBuildMarkup> markups, List<NavMeshBuildSource> results) =>
            Collect(root, null, includedLayerMask, geometry, defaultArea, markups, results);
        public static void CollectSources(Bounds includedWorldBounds, int includedLayerMask, NavMeshCollectGeometry geometry,
            int defaultArea, List<NavMeshBuildMarkup> markups, List<NavMeshBuildSource> results) =>
            Collect(null, includedWorldBounds, includedLayerMask, geometry, defaultArea, markups, results);

        internal static void Collect(Transform root, Bounds? within, int layerMask, NavMeshCollectGeometry geometry, int defaultArea,
            List<NavMeshBuildMarkup> markups, List<NavMeshBuildSource> results)
        {
            results.Clear();
            IEnumerable<Component> found = geometry == NavMeshCollectGeometry.PhysicsColliders
                ? (root != null ? root.GetComponentsInChildren<Collider>() : Object.FindAll<Collider>(false)).Where(c => c.Live && !c.isTrigger)
                : (root != null ? root.GetComponentsInChildren<MeshFilter>() : Object.FindAll<MeshFilter>(false)).Where(m => m.sharedMesh != null);
            foreach (var c in found)
            {
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                int area = defaultArea;
                bool ignore = false;
                foreach (var m in markups ?? new List<NavMeshBuildMarkup>())
                {
                    if (m.root == null || !(c.transform == m.root || (m.applyToChildren || m.overrideIgnore || m.overrideArea) && c.transform.IsChildOf(m.root))) continue;
                    if (m.overrideIgnore && m.ignoreFromBuild) ignore = true;
                    if (m.overrideArea) area = m.area;
                }
                if (ignore) continue;
                // Every collider is recorded with the Box shape, while Unity gives sphere, capsule
                // and mesh colliders their own shapes.
                var b = c is Collider col ? col.bounds : Bounds.Transformed(c.transform, ((MeshFilter)c).sharedMesh.bounds);
                if (within.HasValue && !within.Value.Intersects(b)) continue;
                results.Add(new NavMeshBuildSource
                {
                    shape = c is Collider ? NavMeshBuildSourceShape.Box : NavMeshBuildSourceShape.Mesh,
                    size = b.size, area = area, component = c, sourceObject = c is MeshFilter mf ? mf.sharedMesh : c, _bounds = b,
                });
            }
        }

        /// <summary>
        /// Builds no mesh: it only keeps the sources whose bounds meet localBounds and counts the
        /// build.
        /// </summary>
        public static bool UpdateNavMeshData(NavMeshData data, NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources, Bounds localBounds)
        {
            if (data == null) return false;
            data._sources.Clear();
            data._sources.AddRange(sources.Where(s => localBounds.Intersects(s._bounds)));
            data.sourceBounds = localBounds;
            data._builds++;
            return true;
        }
        public static AsyncOperation UpdateNavMeshDataAsync(NavMeshData data, NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources, Bounds localBounds)
        {
            var copy = sources.ToList();
            return new AsyncOperation(op => UpdateNavMeshData(data, buildSettings, copy, localBounds) || true);
        }
    }

    public class NavMeshAgent : Behaviour
    {
        Vector3 _destination, _next, _velocity;
        bool _hasPath, _pending;
        float _remaining;

        public float speed { get; set; } = 3.5f;
        public float angularSpeed { get; set; } = 120f;
        /// <summary>
        /// acceleration, autoBraking, radius, height, avoidancePriority and obstacleAvoidanceType
        /// are stored but never read by the movement, so the agent is at full speed at once and
        /// never brakes, unlike Unity's.
        /// </summary>
        public float acceleration { get; set; } = 8f;
        public float stoppingDistance { get; set; }
        public bool autoBraking { get; set; } = true;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int areaMask { get; set; } = NavMesh.AllAreas;
        public int agentTypeID { get; set; }
        public int avoidancePriority { get; set; } = 50;
        public ObstacleAvoidanceType obstacleAvoidanceType { get; set; } = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
        public bool updatePosition { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public bool isStopped { get; set; }

        /// <summary>
        /// True whenever the agent is active and enabled, with no mesh under it, while Unity's is
        /// false for an agent not placed on a navigation mesh.
        /// </summary>
        public bool isOnNavMesh => isActiveAndEnabled;
        /// <summary>As in Unity, a new destination's path is pending until the agent's next navigation update.</summary>
        public bool pathPending => _pending;
        public bool hasPath => _hasPath;
        public float remainingDistance => _remaining;
        public Vector3 destination { get => _hasPath ? _destination : transform.position; set => SetDestination(value); }
        public Vector3 velocity { get => _velocity; set => _velocity = value; }
        public Vector3 desiredVelocity
        {
            get
            {
                if (!_hasPath || _remaining <= stoppingDistance) return Vector3.zero;
                return (_destination - Position).normalized * speed;
            }
        }
        public Vector3 nextPosition
        {
            get => Position;
            set { _next = value; if (updatePosition) transform.position = value; }
        }
        public NavMeshPath path
        {
            get
            {
                var p = new NavMeshPath();
                if (_hasPath) NavMesh.CalculatePath(Position, _destination, areaMask, p);
                return p;
            }
        }

        Vector3 Position => updatePosition ? transform.position : _next;

        void Awake() => _next = transform.position;
        void OnDisable() => ResetPath();

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh)
            {
                Debug.LogError("\"SetDestination\" can only be called on an active agent that has been placed on a NavMesh.");
                return false;
            }
            _destination = target;
            _hasPath = _pending = true;
            _remaining = Vector3.Distance(Position, target);
            return true;
        }
        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path) => NavMesh.CalculatePath(Position, targetPosition, areaMask, path);
        public void ResetPath()
        {
            _hasPath = _pending = false;
            _remaining = 0;
            _velocity = Vector3.zero;
        }
        public bool Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            _next = newPosition;
            ResetPath();
            return true;
        }
        public void Move(Vector3 offset)
        {
            _next = Position + offset;
            if (updatePosition) transform.position = _next;
        }

        internal void Step(float dt)
        {
            if (updatePosition) _next = transform.position;
            _pending = false;
            if (!_hasPath) { _velocity = Vector3.zero; return; }
            var start = _next;
            _remaining = Vector3.Distance(start, _destination);
            if (isStopped || _remaining <= stoppingDistance)
            {
                _velocity = Vector3.zero;
                if (!isStopped && _remaining <= 1e-4f) _hasPath = false;
                return;
            }
            // Moves straight at the destination, clamped so it never overshoots: at speed 3.5 and
            // 1/60 s a frame, about 0.058 units per frame.
            var pos = Vector3.MoveTowards(start, _destination, Mathf.Max(0, Mathf.Min(speed * dt, _remaining)));
            _next = pos;
            _remaining = Vector3.Distance(pos, _destination);
            _velocity = dt > 0 ? (pos - start) / dt : Vector3.zero;
            if (updatePosition) transform.position = pos;
            var flat = new Vector3(pos.x - start.x, 0, pos.z - start.z);
            if (updateRotation && flat.sqrMagnitude > 1e-10f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat), angularSpeed * dt);
            if (_remaining <= 1e-4f) _hasPath = false;
        }

        internal static void Frame()
        {
            foreach (var a in Object.FindAll<NavMeshAgent>(false).ToArray())
                if (a.isActiveAndEnabled) a.Step(Time.deltaTime);
        }
    }
}

namespace UnityEngine
{
    internal static partial class Modules
    {
        static partial void NavigationFrame() => AI.NavMeshAgent.Frame();
    }
}
