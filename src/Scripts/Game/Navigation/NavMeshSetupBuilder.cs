/*
 * Rebuilds one or more NavMesh surfaces at runtime inside a fixed box, optionally when the scene
 * loads. Awake hooks RebuildNavmesh to the scene's load event. A rebuild first spawns box
 * colliders for the trees on each listed terrain, then hides the configured objects and rebuilds
 * all surfaces in parallel from the map hierarchy. It then shows those objects again and, half a
 * second later, deletes the terrains' child colliders. The _rebuilding flag guards the sequence,
 * and after each awaited phase the code checks whether the component was destroyed.
 */
using System;
using UnityEngine;
using Yarn.Unity;
using System.Linq;
using System.Collections.Generic;
using Unity.AI.Navigation;
using UnityEngine.AI;

public class NavMeshSetupBuilder : MonoBehaviour
{ 
    // Here we set up the NavMesh bounds, we have to do this since we don't get
    // the grid coordinate system between terrains...

    [Header("Rebuild navmesh?")]
    [SerializeField] private bool _rebuildNavmeshOnLoad = true;
    
    /// <summary>
    /// Root whose hierarchy is scanned for build sources in RebuildSurface.
    /// </summary>
    [Header("References")]
    [SerializeField] private Transform _map;
    /// <summary>
    /// Deactivated before surfaces are rebuilt and reactivated once every surface finishes.
    /// </summary>
    [SerializeField] private GameObject[] _turnOffDuringBuilding;
    [SerializeField] private NavMeshSurface[] _navmeshesToRebuild;

    [Tooltip("Terrain that should be up to date when building the referenced navmeshes")]
    [SerializeField] private Terrain[] _terrainToSync;

    [Header("Bounds")] 
    [SerializeField] private Vector3 _center;
    /// <summary>
    /// Together with _center this forms the box passed as build bounds; the default 50 cube reaches
    /// 25 units to each side of _center.
    /// </summary>
    [SerializeField] private Vector3 _size = new Vector3(50f, 50f, 50f);

    private void Awake()
    {
        ConDebug.Log("NavmeshSetupBuilder awake called.");
        
        if (_rebuildNavmeshOnLoad)
        {
            // The lookup happens only once, in Awake, so a SceneSetup that appears later is never
            // subscribed to.
            var sceneSetup = FindFirstObjectByType<SceneSetup>();
            if (sceneSetup != null)
            {
                sceneSetup.onLoadScene += RebuildNavmesh;
            }
            else
            {
                ConDebug.LogWarning($"NavMeshSetupBuilder {name} wants to rebuild on load, but can't find SceneSetup!");
            }
        }
    }

    // Only one rebuild in flight at a time per builder; a second call during its active rebuild is ignored.
    private bool _rebuilding;

    public async YarnTask RebuildNavmesh()
    {
        // An unset or empty surface list returns before the guard flag is touched.
        if (_navmeshesToRebuild == null || _navmeshesToRebuild.Length == 0)
        { 
            return;
        }

        if (_rebuilding)
        {
            ConDebug.LogWarning($"{name}: RebuildNavmesh() called again while a rebuild was already in flight - ignoring the duplicate request.");
            return;
        }

        // Set before the try so the finally clears it on every exit, including the early returns
        // after cancellation.
        _rebuilding = true;
        try
        {
            // Signalled when this component is destroyed; it is only checked between phases and is
            // not passed into the build tasks.
            var token = destroyCancellationToken;

            ConDebug.Log("Rebuilding navmeshes...");
            
            List<YarnTask> pendingTasks = new List<YarnTask>();
            if (_terrainToSync != null && _terrainToSync.Length != 0)
            {
                foreach (var terrain in _terrainToSync)
                {
                    pendingTasks.Add(CreateTreeColliders(terrain));
                }
            }
            
            // CreateTreeColliders works synchronously, so the tree colliders already exist before
            // any surface collects sources.
            await YarnTask.WhenAll(pendingTasks);
            
            if (token.IsCancellationRequested)
            {
                return;
            }
            
            if (_turnOffDuringBuilding != null && _turnOffDuringBuilding.Length != 0)
            {
                foreach (var item in _turnOffDuringBuilding)
                {
                    item.SetActive(false);
                }
            }

            pendingTasks.Clear();
            // Every surface build starts before any of them is awaited, so the builds overlap.
            foreach (var navmesh in _navmeshesToRebuild)
            {
                pendingTasks.Add(RebuildSurface(navmesh));
            }
            
            await YarnTask.WhenAll(pendingTasks);
            
            if (token.IsCancellationRequested)
            {
                return;
            }
            
            if (_turnOffDuringBuilding != null && _turnOffDuringBuilding.Length != 0)
            {
                foreach (var item in _turnOffDuringBuilding)
                {
                    item.SetActive(true);
                }
            }

            // Not awaited, so _rebuilding is cleared before the temporary colliders are destroyed.
            WaitAndDestroy().Forget();
        }
        finally
        {
            _rebuilding = false;
        }
    }
    
    private async YarnTask RebuildSurface(NavMeshSurface surface)
    {
        var markups = new List<NavMeshBuildMarkup>();
        var sources = new List<NavMeshBuildSource>();

        // Sources come from the _map hierarchy, filtered by this surface's layer mask and geometry
        // mode; markups stays empty, so no per-object overrides apply.
        NavMeshBuilder.CollectSources(
            _map, surface.layerMask, surface.useGeometry, surface.defaultArea, markups, sources);

        if (sources.Count == 0)
        {
            // Nothing collected means there is nothing to rebuild.
            ConDebug.LogWarning(
                $"NavMesh surface '{surface.name}' collected zero build sources - skipping its rebuild " +
                "instead of waiting on a count that will never change.");
            return;
        }

        var bounds = new Bounds(_center, _size);

        // Updates the surface's existing NavMeshData in place using the surface's own agent build
        // settings.
        await NavMeshBuilder.UpdateNavMeshDataAsync(surface.navMeshData, surface.GetBuildSettings(), sources, bounds);
    }

    private YarnTask CreateTreeColliders(Terrain terrain)
    {
        for (int i = 0; i < terrain.terrainData.treePrototypes.Length; i++)
        {
            TreePrototype tree = terrain.terrainData.treePrototypes[i];
            // Index x below counts within one prototype, so collider names restart at 0 for each
            // prototype.
            TreeInstance[] instances = terrain.terrainData.treeInstances.Where(x => x.prototypeIndex == i).ToArray();

            for (int x = 0; x < instances.Length; x++)
            {
                // Tree positions are normalised to the terrain. For example, (0.5, 0, 0.25) on a
                // 1000×600×1000 terrain at (100, 0, 0) becomes (600, 0, 250).
                instances[x].position = Vector3.Scale(instances[x].position, terrain.terrainData.size);
                instances[x].position += terrain.GetPosition();

                // Only prototypes whose prefab root has a BoxCollider get colliders, and only its
                // center and size are copied.
                var boxCollider = tree.prefab.GetComponent<BoxCollider>();

                if (boxCollider)
                {
                    GameObject treePart = new GameObject();
                    treePart.name = $"{tree.prefab.name}_collider_{x.ToString()}";

                    BoxCollider col = treePart.AddComponent<BoxCollider>();

                    col.center = boxCollider.center;
                    col.size = boxCollider.size;

                    // The layer decides whether a surface's layerMask picks up the collider.
                    if (terrain.preserveTreePrototypeLayers)
                    {
                        treePart.layer = tree.prefab.layer;
                    }
                    else
                    {
                        treePart.layer = terrain.gameObject.layer;
                    }

                    treePart.transform.position = instances[x].position;
                    // Tree rotation is stored in radians about Y.
                    treePart.transform.rotation = Quaternion.Euler(0, instances[x].rotation * Mathf.Rad2Deg, 0);
                    // Keeping the world position while parenting under the terrain lets
                    // DestroyOldColliders find these later.
                    treePart.transform.SetParent(terrain.transform, true);
                }
            }
        }
        
        return YarnTask.CompletedTask;
    }

    private async YarnTask WaitAndDestroy()
    {
        await YarnTask.Delay(500);

        foreach (var terrain in _terrainToSync)
        {
            DestroyOldColliders(terrain);
        }
    }

    private void DestroyOldColliders(Terrain terrain)
    {
        var allColliders = terrain.GetComponentsInChildren<Collider>();
        // Index 0 is skipped; components on the terrain's own GameObject come first in this array.
        for (int i = 1; i < allColliders.Length; i++)
        {
            // This removes the whole GameObject of every other child collider under the terrain,
            // not only the ones created above.
            DestroyImmediate(allColliders[i].gameObject);
        }
    }
}
