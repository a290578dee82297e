/*
 * Keeps a text element over a world-space target each frame and fades it in or out.
 * SetUpAndActivateText sets the target and text, relayouts the layout groups and fades in.
 * HideAndReset fades out and clears the target, which stops the position updates.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class BarkUI : MonoBehaviour
{
    [Header("UI references, leave empty if on this object")]
    [SerializeField] private CanvasGroup _canvasGroup;
    [SerializeField, Tooltip("Assign in order in which they should be updated")] private LayoutGroup[] _layoutGroups;
    
    [SerializeField] private TMP_Text _text;
    
    [Header("Settings")]
    [SerializeField] private float _fadeDuration = 0.2f;
    [SerializeField] private bool _offsetByWidth;

    private Transform _attachmentTarget;
    
    /// <summary>
    /// Missing references are taken from this object or its children. If any is still missing the
    /// component destroys itself; otherwise it starts fully transparent.
    /// </summary>
    private void Awake()
    {
        if (_canvasGroup == null)
        {
            _canvasGroup = GetComponent<CanvasGroup>();
        }

        if (_layoutGroups == null || _layoutGroups.Length == 0)
        {
            _layoutGroups = GetComponentsInChildren<LayoutGroup>();
        }

        if (_text == null)
        {
            _text = GetComponent<TMP_Text>();
        }

        if (_canvasGroup == null || _layoutGroups == null || _layoutGroups.Length == 0 || _text == null)
        {
            ConDebug.LogError("BarkUI is missing UI references!!");
            Destroy(this);
            return;
        }

        if (_canvasGroup != null)
        {
            _canvasGroup.alpha = 0f;
        }
    }

    private void LateUpdate()
    {
        UpdateBarkLinePosition();
    }

    public void UpdateCanvasGroup(float val)
    {
        if (_canvasGroup == null)
        {
            return;
        }
        
        ConDebug.Log($"Changing alpha of {name} from {_canvasGroup.alpha} to {val}");
        // Completing the running tween first keeps successive fades from fighting over the alpha.
        _canvasGroup.DOComplete();
        _canvasGroup.DOFade(val, _fadeDuration);
    }
    
    private void UpdateBarkLinePosition()
    {
        if (_attachmentTarget == null)
        {
            return;
        }

        Vector2 offset = Vector2.zero;
        if (_offsetByWidth)
        {
            // Shifts left by half the element's width; for example, a 200-unit-wide element moves
            // 100 units left.
            var clodOffset = (transform.GetComponent<RectTransform>().rect.width/2f);
            offset = new Vector2(-clodOffset, 0);
        }
        
        var barkWorldPoint = RectTransformUtility.WorldToScreenPoint(Camera.main, _attachmentTarget.position);
        // The world point goes to screen space through the main camera, then into the parent's
        // local space. The null camera there suits a screen-space overlay canvas.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(transform.parent.GetComponent<RectTransform>(), barkWorldPoint, null, out var anchoredPosition);
        transform.localPosition = anchoredPosition + offset;
    }

    public void SetUpAndActivateText(string text, Transform attachmentTarget)
    {
        _attachmentTarget = attachmentTarget;
        _text.text = text;

        foreach (var layoutGroup in _layoutGroups)
        {
            GeneralUtils.Relayout(layoutGroup);
        }
        
        UpdateCanvasGroup(1f);
    }

    public void HideAndReset()
    {
        UpdateCanvasGroup(0f);
        _attachmentTarget = null;
    }
}
