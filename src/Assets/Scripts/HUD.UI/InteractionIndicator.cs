/*
 * Plays a short pulse that marks a screen position, in either a selection look or an illegal-move
 * look. The indicator fades in while growing to 1.2 scale, then shrinks to 0.9 and fades out, and
 * it ends invisible at scale 1. The CanvasGroup alpha controls visibility, and Awake starts the
 * indicator hidden. Each new call completes any pulse still running before it starts its own.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Image), typeof(CanvasGroup))]
public class InteractionIndicator : MonoBehaviour
{
    [SerializeField] private float _fadeInTimeInSeconds = 0.4f;
    [SerializeField] private float _fadeOutTimeInSeconds = 0.1f;
    [SerializeField] private float _scaleUpInSeconds = 0.4f;
    [SerializeField] private float _scaleDownInSeconds = 0.1f;
    private Image _image;
    private CanvasGroup _canvasGroup;

    [System.Serializable]
    public struct IndicatorSetup
    {
        public Sprite sprite;
        public Color color;
    }

    [SerializeField] private IndicatorSetup _selection;

    [SerializeField] private IndicatorSetup _illegalMove;

    [SerializeField] private Ease _fadeInEase;
    [SerializeField] private Ease _fadeOutEase;
    [SerializeField] private Ease _scaleUpEase;
    [SerializeField] private Ease _scaleDownEase;

    private void Awake()
    {
        _image = GetComponent<Image>();
        _canvasGroup = GetComponent<CanvasGroup>();
        TurnOffIndicator();
    }

    public void TurnOffIndicator()
    {
        _canvasGroup.alpha = 0;
    }

    public void ShowSelectionIndicator(Vector2 position)
    {

        SetUpImage(_selection, position);
        BasicAnimation();
    }

    public void ShowIllegalMoveIndicator(Vector2 position)
    {
        SetUpImage(_illegalMove, position);
        BasicAnimation();
    }

    private void BasicAnimation()
    {
        // Completing the earlier tweens runs their end callbacks at once. The sequence is found
        // through its SetTarget on transform, so it completes together with the tweens on both
        // targets.
        transform.DOComplete();
        _canvasGroup.DOComplete();
        // The start state is set explicitly, because completing the earlier tweens left alpha at 0
        // and scale at 1.
        _canvasGroup.alpha = 0;
        transform.localScale = Vector3.one;
        var seq = DOTween.Sequence().SetTarget(transform); // so DOComplete above ends the previous one

        seq.Join(_canvasGroup.DOFade(1, _fadeInTimeInSeconds).SetEase(_fadeInEase));
        seq.Join(transform.DOScale(1.2f, _scaleUpInSeconds).SetEase(_scaleUpEase));
        // Shrinking starts when growing ends. With the defaults, scaling runs up from 0 to 0.4 s
        // and down from 0.4 to 0.5 s.
        seq.Insert(_scaleUpInSeconds, transform.DOScale(.9f, _scaleDownInSeconds).SetEase(_scaleDownEase));
        // Fade-out starts when fade-in ends; with the defaults the whole pulse lasts 0.5 s.
        seq.Insert(_fadeInTimeInSeconds, _canvasGroup.DOFade(0, _fadeOutTimeInSeconds).SetEase(_fadeOutEase));
        // The end callback restores the hidden state at scale 1, even if the easing curves did not
        // land exactly on those values.
        seq.OnComplete(() =>
        {
            _canvasGroup.alpha = 0;
            transform.localScale = Vector3.one;
        });
        seq.Play();
    }

    private void SetUpImage(IndicatorSetup setup, Vector2 position)
    {
        _image.sprite = setup.sprite;
        _image.color = setup.color;
        // The position is assigned directly to transform.position, so callers must pass
        // coordinates in the canvas's world space.
        transform.position = position;
    }
}
