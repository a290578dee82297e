// Stand-in for UnityEngine.Terrain and TerrainData: they hold the terrain's size, tree prototypes and tree
// instances (positions normalized to the terrain's size, rotations in radians); nothing is drawn.
using System;
using System.Linq;

namespace UnityEngine
{
    public sealed class TreePrototype
    {
        public GameObject prefab { get; set; }
    }

    /// <summary>
    /// Unity's TreeInstance also has color and lightmapColor; this stub lacks them.
    /// </summary>
    public struct TreeInstance
    {
        public Vector3 position;
        public float widthScale, heightScale, rotation;
        public int prototypeIndex;
    }

    public sealed class TerrainData : Object
    {
        TreeInstance[] _trees = Array.Empty<TreeInstance>();
        TreePrototype[] _prototypes = Array.Empty<TreePrototype>();
        public Vector3 size { get; set; } = new Vector3(1000, 600, 1000);
        public TreeInstance[] treeInstances { get => (TreeInstance[])_trees.Clone(); set => _trees = (TreeInstance[])(value ?? Array.Empty<TreeInstance>()).Clone(); }
        public TreePrototype[] treePrototypes { get => (TreePrototype[])_prototypes.Clone(); set => _prototypes = (TreePrototype[])(value ?? Array.Empty<TreePrototype>()).Clone(); }
    }

    public sealed class Terrain : Behaviour
    {
        public TerrainData terrainData { get; set; }
        public bool preserveTreePrototypeLayers { get; set; }
        public Vector3 GetPosition() => transform.position;
    }
}
