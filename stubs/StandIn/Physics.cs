// Host-only hooks of the physics stand-in: the project's layer names (Unity's built-in ones are always there).
namespace StandIn
{
    public static partial class Layers
    {
        /// <summary>Names a layer (8-31 are the project's), as the project's Tags and Layers settings do.</summary>
        public static void Add(int layer, string name) => UnityEngine.LayerMask.Names[layer] = name;
    }
}
