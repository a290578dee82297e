using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;
using UnityEngine.Localization;

/// <summary>
/// A single word/phrase entry in the encyclopedia with an expanding button.
/// Holds two layouts (folded and expanded) which are both expected to contain the
/// same button component arranged differently to fit their layout.
///
/// Attach this to every entry prefab. The prefab VARIANTS only override data that
/// differs between entries (e.g. title, body, sprite); all of the logic lives here
/// on the base prefab so a change made once applies to every entry.
///
/// Expected prefab layout:
///   EntryButton                 <- this script + a Button
///     FoldedLayout              <- some Button, some TMP_Text, image optional
///     ExpandedLayout            <- same Button, some TMP_Texts, image optional
///
/// The structure of the tweening is setup so that if one object has multiple state responses, such as the image appearing or not,
/// then the prefab variants only need to disable the function of the image by turning it off, and still acting like it follows the same relationship
/// For example, with the expanded button image, we don't need separate lists and responses per state
/// We just override the image to inactive, and the animations will be setup automatically.
/// </summary>
public class ExpandableEncyclopediaEntryButton : MonoBehaviour,
    IPointerEnterHandler,
    IPointerExitHandler
{
    [Header("Animation")]
    [SerializeField] private float _animationDuration = 0.2f;
    [SerializeField] private Ease _expandEase = Ease.OutQuad;
    [SerializeField] private Ease _foldEase = Ease.InQuad;

    [Header("Behaviour")]
    [SerializeField] private bool _expandOnHover = true;
    [SerializeField] private bool _toggleOnClick = true;
    [SerializeField] private bool _collapseOnClickOutside = true;

    [Header("References to entry layout buttons")]
    [SerializeField]
    private Button _foldedButton;
    [SerializeField]
    private Button _expandedButton;

    [Header("Optional: assign for a fade transition. Leave empty for an instant swap.")]
    [SerializeField] private CanvasGroup _foldedCanvasGroup;
    [SerializeField] private CanvasGroup _expandedCanvasGroup;

    [Header("Title targets - one per layout, both kept in sync")]
    [SerializeField]
    private TMP_Text _foldedTitleText;
    [SerializeField]
    private TMP_Text _expandedTitleText;

    [Header("Body target (usually only present in the expanded layout)")]
    [SerializeField]
    private TMP_Text _bodyText;

    [Header("Optional image slot(s) - leave Sprite empty if this entry has none. Assign whichever of folded/expanded actually shows an image; leave the other empty.")]
    [SerializeField] private Image[] _entryImages;
    [SerializeField] private Sprite _entrySprite;

    private bool _isExpanded;
    private bool _isHovered;

    [Header("Localized content (set per prefab variant)")]
    [SerializeField] private LocalizedString _titleLocalizedString = new LocalizedString();
    [SerializeField] private LocalizedString _bodyLocalizedString = new LocalizedString();

    public bool IsExpanded => _isExpanded;

    private void OnEnable()
    {
        _foldedButton.onClick.AddListener(OnButtonClick);
        _expandedButton.onClick.AddListener(OnButtonClick);

        SetUpLocalizedContent();
        SetUpImage();
        // Instant so enabling never replays a fade from the state it was disabled in.
        ApplyState(instant: true);
    }

    private void OnDisable()
    {
        _foldedButton.onClick.RemoveListener(OnButtonClick);
        _expandedButton.onClick.RemoveListener(OnButtonClick);

        if (_titleLocalizedString != null)
        {
            _titleLocalizedString.StringChanged -= OnTitleChanged;
        }
        if (_bodyLocalizedString != null)
        {
            _bodyLocalizedString.StringChanged -= OnBodyChanged;
        }

        // Killing the tweens stops a pending fold OnComplete from deactivating a layout after this
        // is disabled.
        _foldedCanvasGroup?.DOKill();
        _expandedCanvasGroup?.DOKill();
    }

    private void SetUpLocalizedContent()
    {
        // Title updates are skipped only when neither layout has a title target.
        if (_foldedTitleText != null || _expandedTitleText != null)
        {
            if (_titleLocalizedString != null)
            {
                _titleLocalizedString.StringChanged += OnTitleChanged;
            }
        }

        // Body updates need a body target, since OnBodyChanged writes to it without a null check.
        if (_bodyText != null && _bodyLocalizedString != null)
        {
            _bodyLocalizedString.StringChanged += OnBodyChanged;
        }
    }

    private void SetUpImage()
    {
        // With no image slots the sprite is ignored and nothing is toggled.
        if (_entryImages == null || _entryImages.Length == 0) return;

        bool hasImage = _entrySprite != null;

        foreach (var image in _entryImages)
        {
            if (image == null) continue;

            // If there's no sprite, skip the whole image slot (in whichever
            // state the prefab variant has it rendering at the time this runs).
            image.gameObject.SetActive(hasImage);
            if (hasImage)
            {
                image.sprite = _entrySprite;
            }
        }
    }

    private void OnTitleChanged(string value)
    {
        // Writes to both layouts, so swapping state never shows a stale title.
        if (_foldedTitleText != null) _foldedTitleText.text = value;
        if (_expandedTitleText != null) _expandedTitleText.text = value;
    }

    private void OnBodyChanged(string value)
    {
        _bodyText.text = value;
    }

    private void Update()
    {
        // Only a press that began this frame counts, so holding the button does not keep
        // collapsing.
        if (!_collapseOnClickOutside) return;
        if (!_isExpanded) return;

        if (!TryGetPressPosition(out var pressPosition)) return;

        // Presses landing on this entry or its children are left to OnButtonClick.
        if (!IsPointerOverThisButton(pressPosition))
        {
            _isExpanded = false;
            ApplyState();
        }
    }

    private bool TryGetPressPosition(out Vector2 position)
    {
        // Mouse first (editor + desktop), then primary touch (mobile).
        var mouse = Mouse.current;
        // Mouse is checked before touch; if both press in one frame, the mouse position is used.
        if (mouse != null && mouse.leftButton.wasPressedThisFrame)
        {
            position = mouse.position.ReadValue();
            return true;
        }

        var touchscreen = Touchscreen.current;
        if (touchscreen != null && touchscreen.primaryTouch.press.wasPressedThisFrame)
        {
            position = touchscreen.primaryTouch.position.ReadValue();
            return true;
        }

        // Callers must ignore this position when false is returned.
        position = default;
        return false;
    }

    private bool IsPointerOverThisButton(Vector2 screenPos)
    {
        if (EventSystem.current == null) return false;

        var pointerEventData = new PointerEventData(EventSystem.current) { position = screenPos };
        var results = new System.Collections.Generic.List<RaycastResult>();
        EventSystem.current.RaycastAll(pointerEventData, results);

        foreach (var result in results)
        {
            // IsChildOf is also true for this transform itself, so a hit on the root counts as
            // inside.
            if (result.gameObject.transform.IsChildOf(transform)) return true;
        }

        return false;
    }

    private void OnButtonClick()
    {
        if (!_toggleOnClick) return;
        _isExpanded = !_isExpanded;
        ApplyState();
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        _isHovered = true;
        if (_expandOnHover) ApplyState();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        _isHovered = false;
        if (_expandOnHover) ApplyState();
    }

    public void SetExpanded(bool expanded, bool instant = false)
    {
        _isExpanded = expanded;
        ApplyState(instant);
    }

    private void ApplyState(bool instant = false)
    {
        // Hover shows the expanded layout without setting _isExpanded, so leaving folds it back
        // unless it was clicked open.
        bool showExpanded = _isExpanded || (_expandOnHover && _isHovered);

        // The two calls always get opposite flags, so once any fade ends exactly one layout is
        // showing.
        AnimateContent(_foldedCanvasGroup, _foldedButton.gameObject, !showExpanded, instant);
        AnimateContent(_expandedCanvasGroup, _expandedButton.gameObject, showExpanded, instant);
    }

    private void AnimateContent(CanvasGroup group, GameObject go, bool show, bool instant)
    {
        // Without a CanvasGroup the swap is immediate and the instant flag has no effect.
        if (group == null)
        {
            go.SetActive(show);
            return;
        }

        // Killing the running fade keeps an earlier fold's OnComplete from deactivating a layout
        // that is now being shown.
        group.DOKill();

        if (show)
        {
            bool wasShown = go.activeSelf;
            go.SetActive(true);
            group.blocksRaycasts = true;
            group.interactable = true;

            if (instant)
            {
                group.alpha = 1f;
                return;
            }

            // Alpha resets to 0 only if the layout was inactive, so interrupting a fold fades up
            // from its current alpha.
            if (!wasShown) group.alpha = 0f;
            group.DOFade(1f, _animationDuration).SetEase(_expandEase);
        }
        else
        {
            // Input is cut before the fade so a layout that is fading out cannot take clicks.
            group.blocksRaycasts = false;
            group.interactable = false;

            if (instant)
            {
                group.alpha = 0f;
                go.SetActive(false);
                return;
            }

            // Deactivation waits until the fade finishes, through the tween's OnComplete.
            group.DOFade(0f, _animationDuration).SetEase(_foldEase).OnComplete(() => go.SetActive(false));
        }
    }
}
