// Stand-in for UnityEngine's Canvas: it holds its render mode and sorting order, which the
// EventSystem stand-in's UI raycasts read (screen-space canvases: world coordinates are screen pixels).
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public partial class Canvas
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder { get; set; }
    }
}
