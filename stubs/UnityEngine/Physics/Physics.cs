// Stand-in for UnityEngine's physics queries: colliders are boxes (their world bounds); rays, lines and spheres
// are tested against the enabled colliders of active objects, with layer masks and trigger rules; trigger
// messages are sent when a trigger's bounds start or stop overlapping another collider's (not one of its own
// hierarchy's: a parent and its children act as one body).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct Ray
    {
        Vector3 _direction;
        public Vector3 origin { get; set; }
        public Vector3 direction { get => _direction; set => _direction = value.normalized; }
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; _direction = direction.normalized; }
        public Vector3 GetPoint(float distance) => origin + _direction * distance;
        public override string ToString() => $"Origin: {origin}, Dir: {_direction}";
    }

    public struct RaycastHit
    {
        internal Collider _collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => _collider;
        /// <summary>
        /// Always the collider's transform; Unity gives the attached Rigidbody's transform when the
        /// collider has one.
        /// </summary>
        public Transform transform => _collider != null ? _collider.transform : null;
    }

    [Serializable]
    public struct LayerMask
    {
        internal static readonly string[] Names = new string[32];
        internal static void ResetNames()
        {
            Array.Clear(Names);
            Names[0] = "Default"; Names[1] = "TransparentFX"; Names[2] = "Ignore Raycast"; Names[4] = "Water"; Names[5] = "UI";
        }
        static LayerMask() => ResetNames();

        [SerializeField] int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };
        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames)
            {
                int l = NameToLayer(n);
                if (l >= 0) mask |= 1 << l;
            }
            return mask;
        }
    }

    public partial class Collider : Component
    {
        internal bool _enabled = true;
        public bool enabled { get => _enabled; set => _enabled = value; }
        public bool isTrigger { get; set; }
        internal virtual Bounds LocalBox => new Bounds(Vector3.zero, Vector3.one);
        internal bool Live => _enabled && !_destroyed && _gameObject != null && _gameObject.activeInHierarchy;

        public Bounds bounds => Bounds.Transformed(transform, LocalBox);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBox => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBox => new Bounds(center, Vector3.one * radius * 2);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>0 = x, 1 = y, 2 = z.</summary>
        public int direction { get; set; } = 1;
        internal override Bounds LocalBox
        {
            get
            {
                var size = Vector3.one * radius * 2;
                size[direction] = Mathf.Max(height, radius * 2);
                return new Bounds(center, size);
            }
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        internal override Bounds LocalBox => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
    }

    public class TerrainCollider : Collider
    {
        public TerrainData terrainData { get; set; }
        internal override Bounds LocalBox
        {
            get
            {
                var data = terrainData ?? GetComponent<Terrain>()?.terrainData;
                return data == null ? new Bounds(Vector3.zero, Vector3.zero) : new Bounds(data.size * 0.5f, data.size);
            }
        }
    }

    public static partial class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;
        public static bool queriesHitTriggers { get; set; } = true;

        internal static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (var c in Object.FindAll<Collider>(false))
                if (c.Live && (layerMask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger)) yield return c;
        }

        // A ray against the collider's world bounds; a ray starting inside a collider does not hit it.
        internal static bool Cast(Collider c, Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            var b = c.bounds;
            if (b.Contains(ray.origin) || !b.IntersectRay(ray, out float t) || t > maxDistance) return false;
            hit = new RaycastHit { _collider = c, distance = t, point = ray.GetPoint(t), normal = Normal(b, ray.GetPoint(t)) };
            return true;
        }

        static Vector3 Normal(Bounds b, Vector3 p)
        {
            var n = Vector3.zero;
            float best = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                float lo = Mathf.Abs(p[i] - b.min[i]), hi = Mathf.Abs(p[i] - b.max[i]);
                if (lo < best) { best = lo; n = Vector3.zero; n[i] = -1; }
                if (hi < best) { best = hi; n = Vector3.zero; n[i] = 1; }
            }
            return n;
        }

        internal static List<RaycastHit> Hits(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            foreach (var c in Colliders(layerMask, q))
                if (Cast(c, ray, maxDistance, out var h)) hits.Add(h);
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Hits(ray, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.FirstOrDefault();
            return hits.Count > 0;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        /// <summary>
        /// Hits are copied nearest first, and those past the array's length are dropped; Unity
        /// gives its hits in no set order.
        /// </summary>
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Hits(ray, maxDistance, layerMask, queryTriggerInteraction);
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Linecast(start, end, out _, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(new Ray(start, end - start), out hitInfo, Vector3.Distance(start, end), layerMask, queryTriggerInteraction);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Colliders(layerMask, queryTriggerInteraction)
                .Where(c => (c.bounds.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();

        // ------------------------------------------------------------ trigger messages

        static readonly HashSet<(Collider a, Collider b)> _touching = new();

        /// <summary>
        /// Any pair in which one collider is a trigger gets messages, with no Rigidbody needed on
        /// either, unlike Unity, which needs one; only OnTriggerEnter and OnTriggerExit are sent,
        /// never OnTriggerStay.
        /// </summary>
        internal static void TriggerFrame()
        {
            var live = Object.FindAll<Collider>(false).Where(c => c.Live).ToList();
            var now = new HashSet<(Collider, Collider)>();
            for (int i = 0; i < live.Count; i++)
                for (int j = i + 1; j < live.Count; j++)
                {
                    Collider a = live[i], b = live[j];
                    if (!a.isTrigger && !b.isTrigger) continue;
                    if (a.transform.IsChildOf(b.transform) || b.transform.IsChildOf(a.transform)) continue;
                    if (!a.bounds.Intersects(b.bounds)) continue;
                    var pair = a.GetInstanceID() < b.GetInstanceID() ? (a, b) : (b, a);
                    now.Add(pair);
                    if (!_touching.Contains(pair)) Send(pair, "OnTriggerEnter");
                }
            foreach (var pair in _touching.ToArray())
            {
                if (now.Contains(pair)) continue;
                _touching.Remove(pair);
                if (pair.a.Live && pair.b.Live) Send(pair, "OnTriggerExit");
            }
            foreach (var pair in now) _touching.Add(pair);
        }

        static void Send((Collider a, Collider b) pair, string message)
        {
            foreach (var c in pair.a.gameObject._components.ToArray()) if (c is Behaviour) Loop.Message(c, message, pair.b);
            foreach (var c in pair.b.gameObject._components.ToArray()) if (c is Behaviour) Loop.Message(c, message, pair.a);
        }

        internal static void Reset()
        {
            _touching.Clear();
            queriesHitTriggers = true;
            LayerMask.ResetNames();
        }
    }

    internal static partial class Modules
    {
        static partial void PhysicsFrame() => Physics.TriggerFrame();
        static partial void ResetPhysics() => Physics.Reset();
    }
}
