using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A screen-space highlight that follows a world Transform. It is colored by highlight or
/// interaction state and faded by its distance from the screen center.
/// </summary>
public class ColorSpriteHighlight : InteractableUI
{
    [SerializeField] private Image _image;

    [SerializeField] private Color _baseColor;
    [SerializeField] private Color _highlightedColor;
    [SerializeField] private Color _interactedColor;

    [SerializeField] private Animator _animator;

    private CanvasGroup _canvasGroup;
    private Vector2 _screenCenter;
    [SerializeField, Range(0, 1)] private float _lowestAlpha;
    [SerializeField, Range(1, 10)] private int _easePow;

    private bool _interacted;
    private bool _visible = true;
    /// <summary>
    /// -1 means no alpha has been saved yet, so showing again restores full alpha.
    /// </summary>
    private float _lastVisibilityValue = -1;
    [SerializeField, Range(0, 1)] private float _visibilityChangeDuration = 0.1f;
    private Transform _objectInWorld;

    private Camera _camera;
    private Vector3 _cachedPos;

    private Interactable _interactable;

    public override float LowestAlpha() => _lowestAlpha;

    public override int EasePow() => _easePow;

    public override Interactable Interactable() => _interactable;

    private void Awake()
    {
        _camera = Camera.main;
        if (_animator == null)
        {
            _animator = GetComponent<Animator>();
        }
        // Taken once in Awake with integer division. Example: a width of 1921 gives 960.
        _screenCenter = new Vector2(Screen.width / 2, Screen.height / 2);
        _canvasGroup = GetComponent<CanvasGroup>();
        _cachedPos = transform.position;
    }

    public override void Interact()
    {
        ConDebug.LogWarning("Interacted with object!");
        _interacted = true;
        _image.color = _interactedColor;
    }

    public override void Click()
    {
        if(_animator != null)
        {
            _animator.SetTrigger("PlayerClick");
        }
    }

    public override void SetUp(Transform position)
    {
        _objectInWorld = position;
    }

    public override void SetUp(Transform position, Interactable inter)
    {
        SetUp(position);
        _interactable = inter;
        // Subscribes to the first GameStateMachine found; OnDestroy unsubscribes from whichever
        // one it finds at that time.
        var gameStateMachine = FindAnyObjectByType<GameStateMachine>();
        if (gameStateMachine == null)
        {
            ConDebug.LogError("No GameStateMachine in scene!!");
            return;
        }
        gameStateMachine.onGameStateChanged += OnGameStateChanged;
    }

    public override void SetUpAlpha(float alpha, int easeExponent)
    {
        // Alpha above 1 and exponents of 1 or less are ignored, keeping the current values.
        if (alpha <= 1)
        {
            _lowestAlpha = alpha;
        }

        if (easeExponent > 1)
        {
            _easePow = easeExponent;
        }
    }

    public override void SetUpVisibilityChange(float duration)
    {
        _visibilityChangeDuration = duration;
    }

    public override void ChangeSprite(Sprite sprite)
    {
        _image.sprite = sprite;
    }

    /// <summary>
    /// Switches color
    /// </summary>
    /// <param name="toggle">Color for toggle true/false</param>
    public override void ToggleHighlight(bool toggle)
    {
        // The highlight color wins; removing the highlight falls back to the interacted color if
        // there was an interaction.
        if (toggle)
        {
            _image.color = _highlightedColor;
        }
        else if (_interacted)
        {
            _image.color = _interactedColor;
        }
        else
        {
            _image.color = _baseColor;
        }
    }

    public void OnGameStateChanged(GameStateMachine.GameState gameState)
    {
        switch (gameState)
        {
            case GameStateMachine.GameState.Default:
                ToggleVisibility(true);
                break;
            case GameStateMachine.GameState.DisabledControl:
                ToggleVisibility(false);
                break;
            default:
                break;
        }
    }

    public override void ToggleVisibility(bool toggle)
    {
        // Repeated calls in the same state do nothing, so the saved alpha isn't overwritten by a
        // mid-fade value.
        if (_visible == toggle)
        {
            return;
        }
        _visible = toggle;

        if (toggle)
        {
            // Restores the alpha saved on hide; a zero or unset value means full alpha.
            float alpha = _lastVisibilityValue <= 0 ? 1 : _lastVisibilityValue;
            _canvasGroup.DOComplete();
            _canvasGroup.DOFade(alpha, _visibilityChangeDuration);
        }
        else
        {
            _lastVisibilityValue = _canvasGroup.alpha;
            _canvasGroup.DOComplete();
            _canvasGroup.DOFade(0, _visibilityChangeDuration);
        }
    }

    /// <summary>
    /// Update screen position
    /// </summary>
    public override bool UpdatePosition()
    {
        if (_camera == null)
        {
            _camera = Camera.main;

            //Doesnt exist no point in continuing, there is no working camera
            if (_camera == null)
            {
                return false;
            }
        }
        // _objectInWorld must be assigned through SetUp before this runs.
        Vector3 screenPosition = _camera.WorldToScreenPoint(_objectInWorld.position);

        //Behind the camera the projection mirrors the object onto the screen, so hide the highlight instead.
        if (screenPosition.z < 0)
        {
            // Caching the behind-camera position makes the next in-front position always count as
            // a change.
            _cachedPos = screenPosition;
            UpdateVisibility(0);
            return false;
        }

        //The position hasn't changed, no need to change the screen position.
        if (_cachedPos == screenPosition)
        {
            return false;
        }

        transform.position = screenPosition;
        _cachedPos = screenPosition;

        // True tells the caller that UpdateInteractable should run.
        return true;
    }

    /// <summary>
    /// Updates the transparency of the highlight to the position of it in relation to the screen.
    /// </summary>
    public override void UpdateInteractable()
    {
        //This should only be called once, when UpdatePositition has detected a change

        if (_canvasGroup != null && _lowestAlpha < 1)
        {
            //How much the potision X differs from screen center X
            float deltaX = (Mathf.Abs(_cachedPos.x - _screenCenter.x)) / _screenCenter.x;

            //How much the position Y differs from screen center Y
            float deltaY = (Mathf.Abs(_cachedPos.y - _screenCenter.y)) / _screenCenter.y;

            //The deltaX and deltaY create a (non normalized) vector - which is used to calculate the distance from center to object;

            //If the object is outside of screen, return early because the buttons dont need to fade anymore.
            if (deltaX > 1 || deltaY > 1)
            {
                return;
            }

            // Near corners the distance reaches up to about 1.414, so 1 - distance drops to about
            // -0.414.
            float normalizedDis = Vector2.Distance(Vector2.zero, new Vector2(deltaX, deltaY));

            normalizedDis = 1 - normalizedDis;

            if (_easePow > 1)
            {
                normalizedDis = MathUtils.EaseInPow(normalizedDis, _easePow);
            }
            UpdateVisibility(MathUtils.Map(normalizedDis, 0, 1, _lowestAlpha, 1));
        }
    }

    public override void UpdateVisibility(float visibility)
    {
        // While hidden, position-based alpha changes are ignored so the fade-out holds.
        if (_visible == false)
        {
            return;
        }
        _canvasGroup.alpha = visibility;
    }

    public override void ResetUI()
    {
        _interacted = false;
        _image.color = _baseColor;
    }

    private void OnDestroy()
    {
        var gameStateMachine = FindAnyObjectByType<GameStateMachine>();
        if (gameStateMachine == null)
        {
            return;
        }
        gameStateMachine.onGameStateChanged -= OnGameStateChanged;
    }
}
