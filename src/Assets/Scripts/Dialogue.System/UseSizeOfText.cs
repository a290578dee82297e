/*
 * Tells Unity's layout system how large a box around a child TextMeshPro text should be. Just
 * before the text renders, the code measures the text at a width limited by both the parent and
 * maximumWidth. It stores the result as minWidth and minHeight, never below the configured
 * minimums, and marks the layout for rebuild. Preferred sizes return the same values and flexible
 * sizes are zero, so the box takes exactly the measured size. The render callback is added in
 * OnEnable and removed in OnDisable.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[ExecuteAlways, RequireComponent(typeof(RectTransform))]
public class UseSizeOfText : MonoBehaviour, ILayoutElement
{
    [SerializeField] private float minimumWidth = 250;
    [SerializeField] private float minimumHeight = 30;
    [SerializeField] private float maximumWidth = 250;

    /// <summary>
    /// Each access runs a fresh GetComponentInChildren, so OnEnable and OnDisable subscribe and
    /// unsubscribe on whatever text is found at that moment.
    /// </summary>
    private TMP_Text Text => GetComponentInChildren<TMP_Text>();
    private RectTransform RectTransform => GetComponent<RectTransform>();

    float ILayoutElement.preferredHeight => minHeight;

    float ILayoutElement.preferredWidth => minWidth;

    float ILayoutElement.flexibleWidth => 0;

    float ILayoutElement.flexibleHeight => 0;

    public float minWidth { get; private set; }

    public float minHeight { get; private set; }

    int ILayoutElement.layoutPriority => 0;

    /// <summary>
    /// Both calculate methods are empty because UpdateLayout computes the sizes ahead of time.
    /// </summary>
    void ILayoutElement.CalculateLayoutInputHorizontal() { }

    void ILayoutElement.CalculateLayoutInputVertical() { }

    private void UpdateLayout(TMP_TextInfo info)
    {
        // With no text info, no text component or empty text, the box falls back to the configured
        // minimums.
        if (info == null || info.textComponent == null || string.IsNullOrEmpty(info.textComponent.text))
        {
            minHeight = minimumHeight;
            minWidth = minimumWidth;
            return;
        }

        // A parent with a RectTransform is required here.
        float parentWidth = RectTransform.parent.GetComponent<RectTransform>().rect.width;
        float padding = info.textComponent.margin.x + info.textComponent.margin.z;
        // Example: parent width 400, left and right margins of 10 each, maximumWidth 250 gives
        // min(380, 230) = 230 as the wrapping width.
        float textWidth = Mathf.Min(parentWidth - padding, maximumWidth - padding);

        var targetSize = info.textComponent.GetPreferredValues(info.textComponent.text, textWidth, float.MaxValue);

        minHeight = Mathf.Max(minimumHeight, targetSize.y);
        // Five extra units are added to the measured width before the minimum is applied.
        minWidth = Mathf.Max(minimumWidth, targetSize.x + 5);

        LayoutRebuilder.MarkLayoutForRebuild(RectTransform);
    }

    protected void OnValidate()
    {
        // Passing null resets the sizes to the minimums on each inspector edit; measured values
        // return on the next render.
        UpdateLayout(null);
    }

    protected void OnEnable()
    {
        if (Text != null)
        {
            Text.OnPreRenderText += UpdateLayout;
            UpdateLayout(Text.textInfo);
        }
    }

    protected void OnDisable()
    {
        if (Text != null)
        {
            Text.OnPreRenderText -= UpdateLayout;
        }
    }
}
