// Stand-in for Unity.AI.Navigation (the AI Navigation package): NavMeshSurface holds its build settings and its
// NavMeshData (built from the sources NavMeshBuilder collects); NavMeshModifier keeps the list of active modifiers.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace Unity.AI.Navigation
{
    public enum CollectObjects { All, Volume, Children, MarkedWithModifier }

    public class NavMeshSurface : MonoBehaviour
    {
        public int agentTypeID { get; set; }
        public CollectObjects collectObjects { get; set; } = CollectObjects.All;
        public Vector3 size { get; set; } = new Vector3(10, 10, 10);
        public Vector3 center { get; set; } = new Vector3(0, 2, 0);
        public LayerMask layerMask { get; set; } = ~0;
        public NavMeshCollectGeometry useGeometry { get; set; } = NavMeshCollectGeometry.RenderMeshes;
        public int defaultArea { get; set; }
        public NavMeshData navMeshData { get; set; }

        /// <summary>
        /// Only agentTypeID is set here; the AI Navigation package's surface starts from
        /// NavMesh.GetSettingsByID for that agent type.
        /// </summary>
        public NavMeshBuildSettings GetBuildSettings() => new NavMeshBuildSettings { agentTypeID = agentTypeID };

        List<NavMeshBuildSource> Sources()
        {
            var sources = new List<NavMeshBuildSource>();
            var root = collectObjects == CollectObjects.Children ? transform : null;
            Bounds? within = collectObjects == CollectObjects.Volume ? Bounds.Transformed(transform, new Bounds(center, size)) : null;
            NavMeshBuilder.Collect(root, within, layerMask, useGeometry, defaultArea, new List<NavMeshBuildMarkup>(), sources);
            return sources;
        }
        /// <summary>
        /// Outside Volume mode the bounds are a fixed large cube here; the package bounds the build
        /// by the collected sources.
        /// </summary>
        Bounds BuildBounds => new Bounds(center, collectObjects == CollectObjects.Volume ? size : new Vector3(1e6f, 1e6f, 1e6f));

        public void BuildNavMesh()
        {
            navMeshData ??= new NavMeshData(agentTypeID) { name = name };
            NavMeshBuilder.UpdateNavMeshData(navMeshData, GetBuildSettings(), Sources(), BuildBounds);
            AddData();
        }
        public void AddData() { if (navMeshData != null) NavMesh.AddNavMeshData(navMeshData); }
        public void RemoveData() { if (navMeshData != null) NavMesh.Added.Remove(navMeshData); }

        void OnEnable() => AddData();
        void OnDisable() => RemoveData();
    }

    public class NavMeshModifier : MonoBehaviour
    {
        static readonly List<NavMeshModifier> _active = new();
        public static List<NavMeshModifier> activeModifiers => _active;
        public bool overrideArea { get; set; }
        public int area { get; set; }
        public bool ignoreFromBuild { get; set; }
        public bool applyToChildren { get; set; } = true;
        /// <summary>
        /// True for every agent type here; the package checks the modifier's list of affected agent
        /// types.
        /// </summary>
        public bool AffectsAgentType(int agentTypeID) => true;

        void OnEnable() { if (!_active.Contains(this)) _active.Add(this); }
        void OnDisable() => _active.Remove(this);
    }
}
