/*
 * Fades a CanvasGroup in or out with a DOTween tween and keeps interaction in step: input is cut
 * off as soon as a fade-out begins and restored only when a fade-in ends. The starting visibility
 * comes from _startingToggle, and Prepare runs either in Awake or lazily on the first fade.
 */
using DG.Tweening;
using UnityEngine;
using Yarn.Unity;

[RequireComponent(typeof(CanvasGroup))]
public class CanvasFader : MonoBehaviour
{ 
    [Header("Settings")]
    [SerializeField] private float _fadeDuration = 0.5f;

    private CanvasGroup _canvasGroup;
    
    /// <summary>
    /// Target visibility, which CanvasOn reports. It changes at the start of a fade, not when the
    /// alpha arrives.
    /// </summary>
    private bool _switch;

    [SerializeField] private bool _startingToggle; 
    [SerializeField] private Ease _easeType;

    public bool CanvasOn
    { get { return _switch;} }

    private void Awake()
    {
        if (_canvasGroup == null) Prepare();
    }

    private void Prepare()
    {
        _canvasGroup = GetComponent<CanvasGroup>();
        _canvasGroup.alpha = _startingToggle ? 1 : 0;
        _canvasGroup.interactable = _startingToggle;
        _canvasGroup.blocksRaycasts = _startingToggle;
        _switch = _canvasGroup.alpha >= 1 ? true : false;
    }

    private void ToggleCanvasGroup(bool toggle)
    {
        _canvasGroup.blocksRaycasts = toggle;
        _canvasGroup.interactable = toggle;
    }

    public void SetUp(float fadeDuration, Ease? fadeEase = null)
    {
        _fadeDuration = fadeDuration;
        // A null ease keeps the current ease.
        _easeType = fadeEase ?? _easeType;
    }
    
    /// <summary>
    /// A canvas fade: if set instant, switch off interrupts current tween
    /// </summary>
    /// <param name="fadeTo">False to "fade out"</param>
    public async YarnTask FadeCanvasGroup(bool fadeTo, bool instant = false, System.Threading.CancellationToken token = default)
    {
        if (_canvasGroup == null)
        {
            Prepare();
            if (_canvasGroup == null)
            {
                ConDebug.LogWarning("CanvasFader: This shouldn't happen, canvas fader should auto add CanvasGroup and therefore always haveit ");
                return;
            }
        }
        
        // Asking for the state already targeted does nothing, so a repeated call cannot restart
        // the tween.
        if (fadeTo == _switch) { return; };

        _switch = fadeTo;
        var to = fadeTo ? 1f : 0f;
        if (_switch == false) 
        {
            ToggleCanvasGroup(_switch);
        }
        _canvasGroup.DOComplete();
        
        // An instant or already cancelled fade sets the alpha directly, without a tween.
        if (instant == true || token.IsCancellationRequested)
        {
            _canvasGroup.alpha = to;
        }
        else
        {
            _canvasGroup.DOFade(to, _fadeDuration).SetEase(_easeType);
        
            // Polls until the alpha reaches its target, the canvas group is destroyed, or the
            // token is cancelled. On cancellation the tween is then finished and the alpha set to
            // the target.
            await YarnTask.WaitUntil(
                () => _canvasGroup == null ||
                      _canvasGroup.alpha == to || 
                      token.IsCancellationRequested);
            
            if (_canvasGroup == null)
            {
                return;
            }
            
            if (token.IsCancellationRequested)
            {
                ConDebug.Log("Cancellation requested on " + name + "...");
                _canvasGroup.DOComplete();
                _canvasGroup.alpha = to;
            }
        }
            
        if (_switch == true) 
        {
            ToggleCanvasGroup(_switch);
        }
    }

    public void OnDestroy()
    {
        _canvasGroup.DOComplete();
    }
}
