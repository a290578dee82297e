/*
 * Checks navigation-mesh building by creating objects in code, writing private fields with
 * Engine.Set, advancing frames, and reading Platform's record of builds and gathered sources for a
 * NavMeshData. The first two tests start at the main menu and load a scene through Director, so
 * NavMeshSetupBuilder runs as part of a scene load. The third drives NavMeshBaker directly by
 * moving the transform it builds around. Each test begins with Engine.Reset.
 */
using System.Linq;
using StandIn;
using Unity.AI.Navigation;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using Xunit;

// Navigation meshes.
public class NavigationTests
{
    [Fact]
    public void LoadingASceneRebuildsItsSurfaceWithTreeCollidersWhileHidingObjectsThenRestoresThem()
    {
        Engine.Reset();
        // These are assigned by the scene's build delegate, which runs only when Forest loads, so
        // they stay null until then; that is why the RunUntil condition checks surface for null.
        NavMeshSurface surface = null;
        Terrain terrain = null;
        GameObject crowd = null;
        Stage.MainMenu();
        Engine.AddScene("Forest", () =>
        {
            new GameObject("SceneSetup").AddComponent<SceneSetup>();
            var map = new GameObject("Map");
            // The oak's collider is 4 wide, 2 high and 1 deep in its own axes, and the tree's
            // quarter turn shows up in the world bounds checked below.
            var oak = Engine.Prefab("Oak", go => go.AddComponent<BoxCollider>().size = new Vector3(4, 2, 1));
            terrain = new GameObject("Terrain").AddComponent<Terrain>();
            terrain.transform.SetParent(map.transform);
            // With the terrain's corner at (-50, 0, -50) and its size 100 by 30 by 100, the tree's
            // normalized position (0.5, 0, 0.6) maps to (-50 + 50, 0, -50 + 60) = (0, 0, 10), as
            // asserted after the build.
            terrain.transform.position = new Vector3(-50, 0, -50);
            // Unity gives tree rotation in radians, so PI / 2 becomes the 90 degree yaw asserted
            // on the generated collider object.
            terrain.terrainData = new TerrainData
            {
                size = new Vector3(100, 30, 100),
                treePrototypes = new[] { new TreePrototype { prefab = oak } },
                treeInstances = new[] { new TreeInstance { position = new Vector3(0.5f, 0, 0.6f), rotation = Mathf.PI / 2, prototypeIndex = 0 } },
            };
            terrain.gameObject.AddComponent<TerrainCollider>();
            // Crowd sits under the map and has a collider, so only the builder's turn-off list
            // keeps it out of the sources; it must be active again after the build.
            crowd = new GameObject("Crowd");
            crowd.transform.SetParent(map.transform);
            crowd.AddComponent<BoxCollider>();
            surface = new GameObject("Surface").AddComponent<NavMeshSurface>();
            surface.useGeometry = NavMeshCollectGeometry.PhysicsColliders;
            surface.navMeshData = new NavMeshData();
            var builder = new GameObject("NavMeshSetupBuilder").AddComponent<NavMeshSetupBuilder>();
            // The builder's fields are private and are written by name, so renaming any of them
            // breaks this setup.
            Engine.Set(builder, "_map", map.transform);
            Engine.Set(builder, "_turnOffDuringBuilding", new[] { crowd });
            Engine.Set(builder, "_navmeshesToRebuild", new[] { surface });
            Engine.Set(builder, "_terrainToSync", new[] { terrain });
            Engine.Set(builder, "_size", new Vector3(200, 50, 200));
        });
        SceneManager.LoadScene("MainMenu");
        Engine.RunSeconds(0.5f);

        Director.instance.LoadScene("Forest");
        // Waits until the scene has loaded and its surface data has been built once.
        Assert.True(Engine.RunUntil(() => surface != null && Platform.NavMeshBuilds(surface.navMeshData) == 1, 600));
        var sources = Platform.NavMeshSources(surface.navMeshData);
        // The generated collider for the first oak is found by the name Oak_collider_0; the checks
        // below expect it to be gone later.
        var tree = GameObject.Find("Oak_collider_0");

        // Sources must hold the generated tree collider and the terrain collider but not the
        // crowd's collider, which was hidden during the build.
        Assert.Contains(tree.GetComponent<BoxCollider>(), sources);
        Assert.Contains(terrain.GetComponent<TerrainCollider>(), sources);
        Assert.DoesNotContain(crowd.GetComponent<BoxCollider>(), sources);
        Assert.True(Vector3.Distance(new Vector3(0, 0, 10), tree.transform.position) < 1e-3f);
        Assert.Equal(90f, tree.transform.eulerAngles.y, 2);
        // The prefab's (4, 2, 1) box turned 90 degrees about y swaps x and z, giving world bounds
        // of (1, 2, 4).
        Assert.Equal(new Vector3(1, 2, 4), tree.GetComponent<BoxCollider>().bounds.size);
        Assert.True(crowd.activeSelf);

        // A further 0.6 seconds later the temporary tree collider is gone and the terrain keeps
        // its own collider.
        Engine.RunSeconds(0.6f);
        Assert.Null(GameObject.Find("Oak_collider_0"));
        Assert.True(terrain.GetComponent<TerrainCollider>() != null);
        // An empty exception list means neither the load nor the build threw.
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void TwoBuildersInOneSceneEachRebuildTheirOwnSurfaceOnLoad()
    {
        Engine.Reset();
        // Each builder gets its own surface, and both share one map that holds a single rock
        // collider.
        var surfaces = new NavMeshSurface[2];
        Stage.MainMenu();
        Engine.AddScene("Twin", () =>
        {
            new GameObject("SceneSetup").AddComponent<SceneSetup>();
            var map = new GameObject("Map");
            new GameObject("Rock").AddComponent<BoxCollider>().transform.SetParent(map.transform);
            for (int i = 0; i < 2; i++)
            {
                surfaces[i] = new GameObject($"Surface{i}").AddComponent<NavMeshSurface>();
                surfaces[i].useGeometry = NavMeshCollectGeometry.PhysicsColliders;
                surfaces[i].navMeshData = new NavMeshData();
                var builder = new GameObject($"Builder{i}").AddComponent<NavMeshSetupBuilder>();
                Engine.Set(builder, "_map", map.transform);
                Engine.Set(builder, "_navmeshesToRebuild", new[] { surfaces[i] });
            }
        });
        SceneManager.LoadScene("MainMenu");
        Engine.RunSeconds(0.5f);

        Director.instance.LoadScene("Twin");
        // Both surfaces must show exactly one build at the same moment, so neither builder skips
        // its own surface.
        Assert.True(Engine.RunUntil(() => surfaces.All(s => s != null && Platform.NavMeshBuilds(s.navMeshData) == 1), 600));
    }

    [Fact]
    public void TheBakerRebuildsItsMeshAroundTheCentreOnceItMovesPastTheThreshold()
    {
        Engine.Reset();
        NavMeshBaker baker = null;
        Transform centre = null;
        Engine.Build(() =>
        {
            var map = new GameObject("Map");
            // Four 2 by 1 by 2 blocks sit at x = 0, 20, 40 and 60, so the gathered sources show
            // which stretch of the map a build covered.
            for (int i = 0; i < 4; i++)
            {
                var block = new GameObject($"Block{i}");
                block.transform.SetParent(map.transform);
                block.transform.position = new Vector3(i * 20, 0, 0);
                block.AddComponent<BoxCollider>().size = new Vector3(2, 1, 2);
            }
            var surface = new GameObject("Surface").AddComponent<NavMeshSurface>();
            surface.useGeometry = NavMeshCollectGeometry.PhysicsColliders;
            centre = new GameObject("Player").transform;
            baker = new GameObject("NavMeshBaker").AddComponent<NavMeshBaker>();
            Engine.Set(baker, "_surface", surface);
            Engine.Set(baker, "_map", map.transform);
            // ~0 sets every bit, so every layer passes the stationary mask.
            Engine.Set(baker, "_stationaryLayerMask", (LayerMask)~0);
            Engine.Set(baker, "_navMeshCenter", centre);
        });
        // One frame is enough for the first build around the centre at the origin; the data it
        // builds into is read from the baker's private field.
        Engine.RunFrames(1);
        var data = Engine.Get<NavMeshData>(baker, "_navMeshData");
        Assert.Equal(1, Platform.NavMeshBuilds(data));
        Assert.Equal(new[] { "Block0" }, Platform.NavMeshSources(data).Select(s => s.name));

        // A centre 10 units from the last build point stays under the rebuild threshold, so the
        // build count stays at 1.
        centre.position = new Vector3(10, 0, 0);
        Engine.RunSeconds(0.5f);
        Assert.Equal(1, Platform.NavMeshBuilds(data));

        // At 40 units away a second build goes into the same data, and its sources hold only
        // Block2 at x = 40, so blocks 20 units off fall outside the built area.
        centre.position = new Vector3(40, 0, 0);
        Engine.RunSeconds(0.5f);
        Assert.Equal(2, Platform.NavMeshBuilds(data));
        Assert.Equal(new[] { "Block2" }, Platform.NavMeshSources(data).Select(s => s.name));
    }
}
