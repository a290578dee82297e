// Stand-in for the engine components that the core needs: RectTransform (UI layout data) and CanvasGroup
// (alpha and raycast blocking for a UI subtree). They hold their data; nothing is drawn.
namespace UnityEngine
{
    public sealed partial class RectTransform : Transform
    {
    }

    public sealed partial class CanvasGroup : Behaviour
    {
        float _alpha = 1f;
        public float alpha { get => _alpha; set => _alpha = Mathf.Clamp01(value); }
        public bool blocksRaycasts { get; set; } = true;
        public bool interactable { get; set; } = true;
    }
}
