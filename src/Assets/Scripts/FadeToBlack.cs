/*
 * Drives a full-screen black overlay through its CanvasGroup. FadeOut snaps it opaque, optionally
 * waits, then fades it to transparent, while FadeIn fades it from transparent to opaque. Each fade
 * awaits its DOTween tween by string id. Raycast blocking follows what is visible: input is
 * blocked while the overlay covers the screen and released after a fade out. OnDestroy sets
 * _destroyed so that pending awaits can end early.
 */
using DG.Tweening;
using UnityEngine;
using Yarn.Unity;

[RequireComponent(typeof(CanvasGroup))]
public class FadeToBlack : MonoBehaviour
{
    [SerializeField] private Ease _fadeInEase = Ease.OutQuad;
    /// <summary>
    /// These are constants rather than serialized values so they can serve as the default
    /// parameters of FadeIn and FadeOut.
    /// </summary>
    [SerializeField] private const float _fadeInTime = 0.5f;
    [SerializeField] private const float _fadeOutTime = 2f;
    [SerializeField] private Ease _fadeOutEase;

    private CanvasGroup _canvasGroup;

    private bool _destroyed;

    private void Awake()
    {
        _canvasGroup = GetComponent<CanvasGroup>();
    }

    public async YarnTask FadeOut(float fadeOut = _fadeOutTime, float startDelayInSeconds = 0f)
    {
        if (_canvasGroup == null)
        {
            return;
        }

        // Finishes any running fade at its end value first, so two tweens never fight over alpha.
        _canvasGroup.DOComplete();
        ActivateBlackScreen();
        if (startDelayInSeconds > 0)
        {
            await YarnTask.Delay(System.TimeSpan.FromSeconds(startDelayInSeconds));
        }

        // The delay may outlive the object, so this checks again before tweening it.
        if (_destroyed)
        {
            return;
        }

        _canvasGroup.DOFade(0, fadeOut).SetId("fadeOut").SetEase(_fadeOutEase);

        // Waiting first for the tween to be reported as running stops the end check below from
        // passing before it starts. Ids are global, so any tween named fadeOut counts.
        await YarnTask.WaitUntil(() => DOTween.IsTweening("fadeOut") || _destroyed);
        await YarnTask.WaitUntil(() => !DOTween.IsTweening("fadeOut") || _destroyed);

        if (_canvasGroup != null)
        {
            _canvasGroup.blocksRaycasts = false;
        }
    }

    public async YarnTask FadeIn(float fadeIn = _fadeInTime)
    {
        if (_canvasGroup == null)
        {
            return;
        }

        _canvasGroup.DOComplete();
        _canvasGroup.alpha = 0;

        if (_destroyed)
        {
            return;
        }

        _canvasGroup.DOFade(1, fadeIn).SetId("fadeIn").SetEase(_fadeInEase);

        await YarnTask.WaitUntil(() => DOTween.IsTweening("fadeIn") || _destroyed);
        await YarnTask.WaitUntil(() => !DOTween.IsTweening("fadeIn") || _destroyed);

        if (_canvasGroup != null)
        {
            _canvasGroup.blocksRaycasts = true;
        }
    }

    public void ActivateBlackScreen()
    {
        if (_canvasGroup == null)
        {
            return;
        }

        _canvasGroup.alpha = 1;
        _canvasGroup.blocksRaycasts = true;
    }

    public void DeactivateBlackScreen()
    {
        if (_canvasGroup == null)
        {
            return;
        }

        _canvasGroup.alpha = 0;
        _canvasGroup.blocksRaycasts = false;
    }

    public float CheckAlpha()
    {
        if (_canvasGroup == null)
        {
            return 0;
        }

        return _canvasGroup.alpha;
    }

    public bool CheckScreenOff() => _canvasGroup.alpha == 0f && !_canvasGroup.blocksRaycasts;

    private void OnDestroy()
    {
        _destroyed = true;
    }
}
