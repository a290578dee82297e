/*
 * Shows a radial progress image during a hold interaction. StartInteraction places the image and
 * tweens its fillAmount from 0 to 1, optionally after a delay. UpdateInteraction moves it, and
 * EndInteraction hides it and cancels any pending work. Every fill tween carries the DOTween id
 * "Radial", which lets a new start or an end kill the previous tween.
 */
using System.Collections;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

public class RadialFill : HoldInteractionUI
{
    [SerializeField] private Image _image;

    private void Start()
    {
        // When the image is present, it starts hidden at zero fill.
        if (_image != null)
        {
            ToggleImage(false);
            return;
        }

        ConDebug.LogError("RadialFill is missing Image!");
    }

    private void ToggleImage(bool visibility)
    {
        // Each toggle resets position and fill, so the overload with a position has to apply the
        // position afterwards.
        transform.position = Vector3.zero;
        _image.fillAmount = 0;
        _image.enabled = visibility;
    }
    private void ToggleImage(bool visibility, Vector3 position)
    {
        ToggleImage(visibility);
        transform.position = position;
    }

    public override void StartInteraction(Vector3 position, float duration, float delay = 0)
    {
        if (_image == null)
        {
            return;
        }

        // Both the delayed start and any running tween are stopped, so overlapping holds never
        // drive the fill together. The id is global: Kill affects every tween tagged "Radial".
        StopAllCoroutines();
        DOTween.Kill("Radial");
        ToggleImage(true, position);
        if (delay > 0)
        {
            StartCoroutine(StartTweenAfterDelay(duration, delay));
        }
        else
        {
            DOTween.To(() => _image.fillAmount,
                x => _image.fillAmount = x,
                1, duration).SetId("Radial");
        }
    }

    private IEnumerator StartTweenAfterDelay(float duration, float delay)
    {
        yield return new WaitForSeconds(delay);

        DOTween.To(() => _image.fillAmount,
            x => _image.fillAmount = x,
            1, duration - delay).SetId("Radial");
    }

    public override void UpdateInteraction(Vector3 position)
    {
        if (_image == null)
        {
            return;
        }

        transform.position = position;
    }

    public override void EndInteraction()
    {
        if (_image == null)
        {
            return;
        }
        // Hiding the image also resets its fill to 0 and its position to zero.
        ToggleImage(false);
        StopAllCoroutines();
        
        if (DOTween.IsTweening("Radial"))
        {
            DOTween.Kill("Radial");
        }
    }
}
