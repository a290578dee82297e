/*
 * Drives an apartment entry that swaps between a shrunk button and an expanded button. It shows
 * expanded while toggled open by a click or SetExpanded, or, when hover expansion is on, while the
 * pointer is over it; ApplyState derives visibility from these two flags. While the button is
 * toggled open, a left mouse press that lands outside this object's hierarchy closes it. On enable
 * it copies the apartment sprite into every listed image. It fills the description from the
 * localized string when that is set, and from the plain text otherwise.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Localization;
using UnityEngine.UI;

public class ExpandableApartmentButton : MonoBehaviour,
    IPointerEnterHandler,
    IPointerExitHandler{

    [Header("Reference to Apartment scriptable object")]
    [SerializeField]
    private ApartmentScriptableObject _apartment;

    [Header("References to Button prefabs")]
    [SerializeField]
    private Button _shrunkButton;
    [SerializeField]
    private Button _expandedButton;
    [SerializeField]
    private Button _confirmButton;

    [Header("References to apartment info elements")]
    [SerializeField]
    private Image[] _apartmentImages;
    [SerializeField]
    private TMP_Text _descriptionText;

    [Header("States of the button")]
    [SerializeField]
    private bool _expandOnHover = true;
    [SerializeField]
    private bool _toggleOnClick = true;

    private bool _isExpanded;
    private bool _isHovered;


    public Button ConfirmButton
    {
        get { return _confirmButton; }
    }

    private void OnEnable() {
        // Both layouts share one click handler; OnDisable removes the listeners, so re-enabling
        // does not add duplicates.
        _shrunkButton.onClick.AddListener(OnButtonClick);
        _expandedButton.onClick.AddListener(OnButtonClick);

        if (_apartment != null)
        {
            foreach (Image image in _apartmentImages)
            {
                image.sprite = _apartment.image;
            }

            if (!_apartment.localizedText.IsEmpty)
            {
                // The description is then written only by this handler, which Unity Localization
                // calls once the string loads and again when the locale changes.
                _apartment.localizedText.StringChanged += OnLocalizedTextChanged;
            }
            else
            {
                _descriptionText.text = _apartment.text;
            }
        }

        ApplyState();
    }

    private void OnDisable() {
        _shrunkButton.onClick.RemoveListener(OnButtonClick);
        _expandedButton.onClick.RemoveListener(OnButtonClick);

        if (_apartment != null && !_apartment.localizedText.IsEmpty)
        {
            _apartment.localizedText.StringChanged -= OnLocalizedTextChanged;
        }
    }

    private void Update() {
        // Only a click-toggled expansion is closed here; a hover-only expansion ends through
        // OnPointerExit.
        if (!_isExpanded)
        {
            return;
        }

        var mouse = Mouse.current;
        if (mouse == null || !mouse.leftButton.wasPressedThisFrame)
        {
            return;
        }

        var pointerPosition = mouse.position.ReadValue();
        // A press on any UI element under this object keeps it open; a press anywhere else
        // collapses it.
        if (!IsPointerOverThisButton(pointerPosition))
        {
            _isExpanded = false;
            ApplyState();
        }
    }

    private bool IsPointerOverThisButton(Vector2 screenPos)
    {
        if (EventSystem.current == null)
        {
            return false;
        }

        var pointerEventData = new PointerEventData(EventSystem.current)
        {
            position = screenPos
        };

        var results = new System.Collections.Generic.List<RaycastResult>();
        EventSystem.current.RaycastAll(pointerEventData, results);

        foreach (var result in results)
        {
            // IsChildOf is also true for this transform itself, so hits on the root count as
            // inside.
            if (result.gameObject.transform.IsChildOf(transform))
            {
                return true;
            }
        }

        return false;
    }
    private void OnLocalizedTextChanged(string value)
    {
        _descriptionText.text = value;
    }

    private void OnButtonClick()
    {
        if (!_toggleOnClick)
        {
            return;
        }

        _isExpanded = !_isExpanded;
        ApplyState();
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        _isHovered = true;
        if (_expandOnHover)
        {
            ApplyState();
        }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        _isHovered = false;
        if (_expandOnHover)
        {
            ApplyState();
        }
    }

    public void SetExpanded(bool expanded)
    {
        _isExpanded = expanded;
        ApplyState();
    }

    private void ApplyState()
    {
        // With _expandOnHover on and the button not toggled, the pointer over it shows the
        // expanded layout and leaving shows the shrunk one; once toggled open, it stays expanded
        // regardless of hover.
        bool showExpanded = _isExpanded || (_expandOnHover && _isHovered);
        _shrunkButton.gameObject.SetActive(!showExpanded);
        _expandedButton.gameObject.SetActive(showExpanded);
    }
}
