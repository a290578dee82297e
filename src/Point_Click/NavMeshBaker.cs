/*
 * Builds a runtime navmesh inside a box centred on _navMeshCenter, from source geometry under
 * _map. Two source lists are kept. One holds everything on the surface's layer mask. The other
 * holds only the stationary layers, with the objects of matching active NavMeshModifiers ignored.
 * While modifiers are moving, rebuilds use the list without them. A coroutine rebuilds whenever
 * the centre drifts more than _dstTreshold from where the last build was centred.
 */
using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using UnityEngine.AI;
using Unity.AI.Navigation;

public class NavMeshBaker : MonoBehaviour
{
    [SerializeField]
    NavMeshSurface _surface;
    [SerializeField]
    Vector3 _navMeshSize = new Vector3(20f, 20f, 20f);
    [SerializeField]
    Vector3 _maxNavMeshSize = new Vector3(50f, 50f, 50f);
    [SerializeField]
    Transform _map;
    [SerializeField]
    LayerMask _stationaryLayerMask;
    [SerializeField]
    Transform _navMeshCenter;
    [SerializeField]
    float _updateRate = 0.1f;
    [SerializeField]
    float _dstTreshold = 15f;

    /// <summary>
    /// True while modifiers move; it selects the source list that leaves them out.
    /// </summary>
    bool _movingMod;
    /// <summary>
    /// Centre position at the last build request, used as the reference for drift.
    /// </summary>
    Vector3 _worldAnchor;
    NavMeshData _navMeshData;

    List<NavMeshBuildSource> _sources = new List<NavMeshBuildSource>();
    List<NavMeshBuildSource> _sourcesWOModifiers = new List<NavMeshBuildSource>();

    void Start()
    {
        if (_map == null)
        {
            ConDebug.LogError("Missing map transform in navmeshbaker script!");
        }
        _navMeshData = new NavMeshData();
        // Registering the data once lets agents use it. Later builds update this same object in
        // place.
        NavMesh.AddNavMeshData(_navMeshData);

        RecalculateSourcesWithoutModifiers();
        RecalculateSources();

        // The first build is synchronous, so the mesh exists before the first frame's agents query
        // it.
        BuildNavMesh(false, _sources);

        StartCoroutine(CheckCenterWithinBounds());
    }

    void Update()
    {
    }
    public void ModifiersStartedMoving()
    {
        _movingMod = true;
        // Rebuilds asynchronously without the modifiers; the Sync variant blocks until the rebuild
        // is done.
        BuildNavMesh(true, _sourcesWOModifiers);

    }

    public void ModifiersStartedMovingSync()
    {
        _movingMod = true;
        BuildNavMesh(false, _sourcesWOModifiers);
    }

    public void RecalculateSourcesAndRebuild(bool modifiers)
    {
        RecalculateSources();
        RecalculateSourcesWithoutModifiers();

        // Both lists are refreshed, and the flag picks which one is built from. _movingMod is left
        // unchanged.
        BuildNavMesh(false, modifiers ? _sources : _sourcesWOModifiers);
    }

    public void SetNavMeshSizeToMax()
    {
        // Takes effect only at the next build, which uses the new box size.
        _navMeshSize = _maxNavMeshSize;
    }

    public void DeleteNavMesh()
    {
        Destroy(_navMeshData);
    }

    void OnDestroy()
    {
        DeleteNavMesh();
    }

    /// <summary>
    /// With mod true, the full sources are refreshed and moving mode ends. With false, the current
    /// mode's list is rebuilt as it stands.
    /// </summary>
    public void RecalculateNavMesh(bool mod)
    {
        if (mod)
        {
            RecalculateSources();
            _movingMod = !mod;
        }

        BuildNavMesh(true, !_movingMod ? _sources : _sourcesWOModifiers);
    }

    void BuildNavMesh(bool Async, List<NavMeshBuildSource> sources)
    {
        if (Async)
        {
            NavMeshBuilder.UpdateNavMeshDataAsync(_navMeshData, _surface.GetBuildSettings(), sources, new Bounds(_navMeshCenter.position, _navMeshSize));
        }
        else
        {
            NavMeshBuilder.UpdateNavMeshData(_navMeshData, _surface.GetBuildSettings(), sources, new Bounds(_navMeshCenter.position, _navMeshSize));
        }

        // The anchor is updated when the build is requested, so an async build still counts as
        // done for drift checks.
        _worldAnchor = _navMeshCenter.position;
    }

    IEnumerator CheckCenterWithinBounds()
    {
        WaitForSeconds wait = new WaitForSeconds(_updateRate);

        while (true)
        {
            // With the threshold at 15, a centre 16 units from the anchor triggers a rebuild.
            if (Vector3.Distance(_worldAnchor, _navMeshCenter.position) > _dstTreshold)
            {
                RecalculateNavMesh(false);
            }

            yield return new WaitForSeconds(_updateRate);
        }
    }

    public void RecalculateSourcesWithoutModifiers()
    {
        List<NavMeshBuildMarkup> markups = new List<NavMeshBuildMarkup>();
        List<NavMeshModifier> modifiers = NavMeshModifier.activeModifiers;

        for (int i = 0; i < modifiers.Count; i++)
        {
            // The bit test checks the modifier's layer against the surface mask; layer 8 tests bit
            // 256. Only those modifiers that also affect the surface's agent type are marked.
            if (((_surface.layerMask & (1 << modifiers[i].gameObject.layer)) != 0) && modifiers[i].AffectsAgentType(_surface.agentTypeID))
            {
                markups.Add(new NavMeshBuildMarkup()
                {
                    root = modifiers[i].transform,
                    overrideArea = modifiers[i].overrideArea,
                    area = modifiers[i].area,
                    overrideIgnore = true,
                    ignoreFromBuild = true,
                });
            }
        }

        NavMeshBuilder.CollectSources(_map.transform, _stationaryLayerMask, _surface.useGeometry, _surface.defaultArea, markups, _sourcesWOModifiers);
    }
    void RecalculateSources()
    {
        List<NavMeshBuildMarkup> markups = new List<NavMeshBuildMarkup>();

        // An empty markup list means modifiers are not overridden, and the surface's layer mask is
        // used instead of the stationary one.
        NavMeshBuilder.CollectSources(_map.transform, _surface.layerMask, _surface.useGeometry, _surface.defaultArea, markups, _sources);
    }
}
