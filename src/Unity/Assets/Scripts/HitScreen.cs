/*
 * Flashes a full-screen tinted Image. ShowHitScreen picks the negative or positive colour, scales
 * the intensity into a target alpha, then plays a DOTween sequence that fades up to it and back to
 * transparent.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

public class HitScreen : MonoBehaviour
{
    [SerializeField] private Image _image;
    [SerializeField] private Ease _fadeInEase;
    [SerializeField] private Ease _fadeOutEase;

    [Header("Animation parameters")]
    [SerializeField] private float _fadeInTime = 0.07f;
    [SerializeField] private float _fadeOutTime = 0.05f;
    [SerializeField] private float _intensityModifier = 2f;

    [Header("Colors")]
    [SerializeField] private Color _negativeHit;
    [SerializeField] private Color _positiveHit;

    private void Awake()
    {
        if (_image == null)
        {
            _image = GetComponent<Image>();
            if (_image == null)
            {
                ConDebug.LogError("HitScreen is missing an image component, self destruct.");
                // Removes only this component, leaving the GameObject in place.
                Destroy(this);
                return;
            }
        }

        // The overlay never catches pointer input.
        _image.raycastTarget = false;

        if (_image.color.a > 0)
        {
            _image.color = new Color(_image.color.r, _image.color.g, _image.color.b, 0);
        }
    }

    public void ShowHitScreen(float intensity, bool negative)
    {
        // Alpha starts at zero so each flash fades up from transparent.
        _image.color = new Color(negative ? _negativeHit.r : _positiveHit.r,
                                 negative ? _negativeHit.g : _positiveHit.g,
                                 negative ? _negativeHit.b : _positiveHit.b, 0);

        ConDebug.Log("The intensity is... " + intensity.ToString());
        intensity *= _intensityModifier;
        ConDebug.Log($"The intensity is now {intensity}, intensityModifier is {_intensityModifier}");
        // With the modifier at 2, an intensity of 0.3 becomes 0.6, while 0.7 becomes 1.4 and is
        // clamped to 1.
        if (intensity < 0f || intensity > 1f)
        {
            ConDebug.LogWarning($"Intensity outside of range 0 to 1, it is: {intensity}. Clamping.");
            intensity = intensity < 0f ? 0 : 1;
        }

        ConDebug.Log($"Intensity of hit screen is {intensity}");
        _image.DOComplete();

        // Targeting the image lets the DOComplete above finish a previous flash's whole sequence
        // before this one starts.
        var sequence = DOTween.Sequence().SetTarget(_image);

        sequence.Append(_image.DOFade(intensity, _fadeInTime).SetEase(_fadeInEase));
        sequence.Append(_image.DOFade(0, _fadeOutTime).SetEase(_fadeOutEase));

        sequence.Play();
    }
}
