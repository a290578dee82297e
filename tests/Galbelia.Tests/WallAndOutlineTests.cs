/*
 * Checks that walls between the main camera and the player fade, and that selectable objects get
 * outlines. The constructor resets the engine and makes one shared opaque URP Lit material, with
 * _Surface 0 and alpha 1. Wall gives each wall renderer that material and a WallFader. Walls
 * builds the camera, the player and three walls, then runs 0.6 s so fades settle. xUnit makes a
 * fresh instance for each test and disposes it afterwards, so each test starts from a reset engine
 * and fails if the engine logged any exception.
 */
using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;
using static MediaStage;

// Wall fading and outlines.
public class WallAndOutlineTests : System.IDisposable
{
    /// <summary>
    /// The failure message joins every logged exception, one per line.
    /// </summary>
    public void Dispose() => Assert.True(Engine.Exceptions.Count == 0, string.Join("\n", Engine.Exceptions));

    Material _lit;
    AgentController _player;
    MeshRenderer _front, _back, _side;
    GameObject _frontCollider;

    public WallAndOutlineTests()
    {
        Engine.Reset();
        _lit = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Plaster" };
        _lit.SetColor("_BaseColor", new Color(0.5f, 0.5f, 0.5f, 1f));
        _lit.SetFloat("_Surface", 0f);
    }

    MeshRenderer Wall(string name, Vector3 position, Vector3 size, bool replaceMaterial = true)
    {
        var go = new GameObject(name);
        go.transform.position = position;
        go.transform.localScale = size;
        var renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = _lit;
        // replaceMaterial is false only for the shelf, which fades through its own material's
        // alpha rather than a transparent copy.
        go.AddComponent<WallFader>().replaceMaterial = replaceMaterial;
        return renderer;
    }

    void Walls(Vector3 playerAt)
    {
        Engine.Build(() =>
        {
            MainCamera(new Vector3(0, 10, -10), Vector3.zero);
            _player = Player(playerAt);
            // The camera at (0,10,-10) looks at the origin. The sight line to a player at the
            // origin crosses z = -3 at y = 3, inside this wall's y range of -1 to 5.
            _front = Wall("FrontWall", new Vector3(0, 2, -3), new Vector3(6, 6, 0.3f));
            _frontCollider = new GameObject("Collider");
            // A child collider on the front wall; the tests expect its layer to switch to Ignore
            // Raycast while the wall is faded and back to 0 after.
            _frontCollider.transform.SetParent(_front.transform, false);
            _frontCollider.AddComponent<BoxCollider>();
            // The sight line crosses z = -6 at y = 6, inside the shelf's y range of 3 to 7, so the
            // shelf is in the way too. The side wall at x = 10 is off the line.
            _back = Wall("Shelf", new Vector3(0, 5, -6), new Vector3(6, 4, 0.3f), replaceMaterial: false);
            _side = Wall("SideWall", new Vector3(10, 2, -3), new Vector3(6, 6, 0.3f));
        });
        Engine.RunSeconds(0.6f);
    }

    [Fact]
    public void WallsBetweenTheCameraAndThePlayerFadeThroughTransparentCopiesOrTheirOwnAlpha()
    {
        Walls(Vector3.zero);

        var copy = _front.sharedMaterials.Single();
        Assert.NotSame(_lit, copy);
        // 3000 is Unity's Transparent render queue, and _Surface 1 is URP Lit's transparent mode,
        // so the copy is switched to transparent rendering.
        Assert.Equal(3000, copy.renderQueue);
        Assert.Equal(1f, copy.GetFloat("_Surface"));
        Assert.Equal(0.15f, copy.GetColor("_BaseColor").a, 3);
        Assert.Equal(2, _frontCollider.layer);                         // Ignore Raycast
        Assert.Equal(0.15f, _back.sharedMaterials.Single().GetColor("_BaseColor").a, 3);
        Assert.Same(_lit, _side.sharedMaterial);
        // The shared material keeps alpha 1, so fading never writes to it.
        Assert.Equal(1f, _lit.GetColor("_BaseColor").a);
        // Walls never builds a WallFaderManager, so its presence means the faders created one.
        Assert.NotNull(Object.FindAnyObjectByType<WallFaderManager>()); // made on demand
    }

    [Fact]
    public void AWallIsRestoredAfterThePlayerHasPassedBehindIt()
    {
        // From x = -12 the sight line crosses z = -3 at x = -8.4, outside the front wall's x range
        // of -3 to 3, so the wall starts unfaded.
        Walls(new Vector3(-12, 0, 0));
        Assert.Same(_lit, _front.sharedMaterial);

        var faded = false;
        // 0.1 m per frame for 240 frames takes the player from x = -12 to 12. The wall is in the
        // way only while |0.7x| ≤ 3, about |x| ≤ 4.3.
        for (int i = 0; i < 240; i++)                                   // 24 m in 4 s
        {
            _player.transform.position += new Vector3(0.1f, 0, 0);
            Engine.RunFrames(1);
            // Any faded frame is recorded, because by the end of the walk the wall is clear again.
            faded |= _front.sharedMaterial != _lit;
        }
        Assert.True(faded);
        Engine.RunSeconds(0.6f);

        Assert.Same(_lit, _front.sharedMaterial);
        Assert.Equal(0, _frontCollider.layer);
        // At x = 12 the sight line crosses the shelf's plane at x = 4.8, outside it, so its alpha
        // is back to 1.
        Assert.Equal(1f, _back.sharedMaterials.Single().GetColor("_BaseColor").a, 3);
    }

    [Fact]
    public void TheSelectableUnderThePointerOrNearThePlayerGetsAFadingOutlineCopyThatGoesWhenNeitherHolds()
    {
        // Two corner vertices give the mesh the bounds of a unit cube around its pivot.
        var mesh = new Mesh { vertices = new[] { new Vector3(-0.5f, -0.5f, -0.5f), new Vector3(0.5f, 0.5f, 0.5f) } };
        GameObject Selectable(string name, Vector3 at)
        {
            // Layer 8 matches the manager's selectableLayer mask of 1 << 8, set further down.
            var go = new GameObject(name) { tag = "Selectable", layer = 8 };
            go.transform.position = at;
            go.AddComponent<BoxCollider>();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            return go;
        }
        GameObject vase = null, bench = null;
        Engine.Build(() =>
        {
            MainCamera(new Vector3(0, 0, -10), Vector3.zero);
            vase = Selectable("Vase", Vector3.zero);
            var lid = new GameObject("Lid");
            lid.transform.SetParent(vase.transform, false);
            lid.AddComponent<MeshFilter>().sharedMesh = mesh;
            lid.AddComponent<MeshRenderer>();
            // The bench is 2 m from the player at x = 20, while the vase is 20 m away, so only the
            // bench counts as near.
            bench = Selectable("Bench", new Vector3(22, 0, 0));
            var outline = new Material(Shader.Find("Unlit/Color"));
            outline.SetColor("_Color", Color.yellow);
            var manager = new GameObject("OutlineManager").AddComponent<OutlineManager>();
            manager.player = new GameObject("Vanessa").transform;
            manager.player.position = new Vector3(20, 0, 0);
            manager.outlineMaterial = outline;
            manager.selectableLayer = 1 << 8;
        });
        StandIn.Input.SetPointer(new Vector2(960, 540));                // on the vase
        Engine.RunSeconds(0.1f);

        var copy = vase.transform.Find("Vase_outline").GetComponent<MeshRenderer>();
        // After 0.1 s the outline is partway through fading in. It reaches full alpha by 0.3 s.
        Assert.InRange(copy.sharedMaterial.GetColor("_Color").a, 0.05f, 0.95f);
        // Child renderers get their own outline copy, named after the child, under the child.
        Assert.NotNull(vase.transform.Find("Lid/Lid_outline"));
        Assert.Equal(Vector3.one * 1.03f, copy.transform.localScale);
        Assert.NotNull(bench.transform.Find("Bench_outline"));         // near the player
        Engine.RunSeconds(0.2f);
        Assert.Equal(1f, copy.sharedMaterial.GetColor("_Color").a);

        StandIn.Input.SetPointer(new Vector2(100, 100));
        Engine.RunSeconds(0.3f);
        // With the pointer moved away, the vase and its lid lose their outlines, while the bench
        // keeps its outline because the player is still near.
        Assert.Null(vase.transform.Find("Vase_outline"));
        Assert.Null(vase.transform.Find("Lid/Lid_outline"));
        Assert.NotNull(bench.transform.Find("Bench_outline"));
    }
}
