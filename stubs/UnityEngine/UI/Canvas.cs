// Stand-in for UnityEngine's Canvas and CanvasRenderer: a canvas holds its render mode and sorting order, which the
// EventSystem stand-in's UI raycasts read (screen-space canvases: world coordinates are screen pixels).
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public partial class Canvas
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder { get; set; }
        public Camera worldCamera { get; set; }
    }

    public sealed class CanvasRenderer : Component
    {
        public float GetAlpha() => _alpha;
        public void SetAlpha(float alpha) => _alpha = alpha;
        float _alpha = 1f;
    }
}
