// Stand-in for UnityEngine.UI's layout and scrolling components: layout groups, LayoutElement, ILayoutElement,
// LayoutRebuilder, ScrollRect. They hold their settings; no layout is computed (rebuilds only run).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public interface ILayoutElement
    {
        float minWidth { get; }
        float preferredWidth { get; }
        float flexibleWidth { get; }
        float minHeight { get; }
        float preferredHeight { get; }
        float flexibleHeight { get; }
        int layoutPriority { get; }
        void CalculateLayoutInputHorizontal();
        void CalculateLayoutInputVertical();
    }

    public abstract class LayoutGroup : UIBehaviour { }
    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class LayoutElement : UIBehaviour { }

    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null) return;
            foreach (var e in layoutRoot.GetComponentsInChildren<ILayoutElement>())
            {
                e.CalculateLayoutInputHorizontal();
                e.CalculateLayoutInputVertical();
            }
        }
        /// <summary>
        /// Does nothing here; Unity marks the layout dirty and rebuilds it at the next canvas
        /// update.
        /// </summary>
        public static void MarkLayoutForRebuild(RectTransform rect) { }
    }

    public class ScrollRect : UIBehaviour
    {
        float _vertical = 1f;
        public bool vertical { get; set; } = true;
        public bool horizontal { get; set; } = true;
        public float verticalNormalizedPosition { get => _vertical; set => _vertical = Mathf.Clamp01(value); }
    }
}
