/*
 * Plays UI sounds for a button: a hover sound when the pointer enters or keyboard or controller
 * navigation selects it, and a click sound on pointer click or submit. Each sound uses its FMOD
 * event when one is set and otherwise falls back to a Unity AudioClip. That clip plays through the
 * assigned AudioSource or, without one, at the main camera's position, or the world origin if
 * there is no main camera. Hover sounds are throttled by a cooldown measured in unscaled time.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using FMODUnity;

public class ButtonAudioFeedback : MonoBehaviour,
    IPointerEnterHandler,
    IPointerExitHandler,
    IPointerClickHandler,
    ISelectHandler,
    ISubmitHandler
{
    [Header("FMOD (preferred)")]
    [Tooltip("FMOD event to play when the button is clicked.")]
    [SerializeField] private EventReference fmodClickEvent;

    [Tooltip("FMOD event to play on hover/focus.")]
    [SerializeField] private EventReference fmodHoverEvent;

    [Header("Unity Audio fallback")]
    [Tooltip("AudioClip to use if FMOD event is not set.")]
    [SerializeField] private AudioClip clickClip;

    [Tooltip("AudioClip to use on hover/focus if FMOD is not set.")]
    [SerializeField] private AudioClip hoverClip;

    [Tooltip("Optional AudioSource used to play Unity clips. If null, PlayClipAtPoint is used.")]
    [SerializeField] private AudioSource audioSource;

    [Range(0f, 1f)]
    [SerializeField] private float unityVolume = 1f;

    [Header("Behavior")]
    [Tooltip("Minimum seconds between hover sound plays to avoid spam.")]
    [SerializeField] private float hoverCooldown = 0.12f;

    /// <summary>
    /// Starts well in the past so the first hover plays, since unscaled time begins near zero and 0
    /// - (-10) exceeds the default 0.12 s cooldown.
    /// </summary>
    private float _lastHoverTime = -10f;

    // Pointer
    public void OnPointerEnter(PointerEventData eventData)
    {
        TryPlayHover();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        PlayClick();
    }

    // Keyboard / controller navigation support
    public void OnSelect(BaseEventData eventData)
    {
        TryPlayHover();
    }

    public void OnSubmit(BaseEventData eventData)
    {
        PlayClick();
    }

    private void TryPlayHover()
    {
        // Unscaled time keeps the throttle working while timeScale is zero; with a 0.12 s
        // cooldown, a second hover 0.05 s after the first is dropped and does not reset the timer.
        if (Time.unscaledTime - _lastHoverTime < hoverCooldown)
        {
            return;
        }

        _lastHoverTime = Time.unscaledTime;
        PlayHover();
    }

    private void PlayHover()
    {
        // A set FMOD event takes precedence, and the Unity clip is then ignored.
        if (!fmodHoverEvent.IsNull)
        {
            RuntimeManager.PlayOneShot(fmodHoverEvent);
            return;
        }

        if (hoverClip != null)
        {
            if (audioSource != null)
            {
                audioSource.PlayOneShot(hoverClip, unityVolume);
            }
            else
            {
                Vector3 pos = Camera.main != null ? Camera.main.transform.position : Vector3.zero;
                AudioSource.PlayClipAtPoint(hoverClip, pos, unityVolume);
            }
        }
    }

    private void PlayClick()
    {
        if (!fmodClickEvent.IsNull)
        {
            RuntimeManager.PlayOneShot(fmodClickEvent);
            return;
        }

        if (clickClip != null)
        {
            if (audioSource != null)
            {
                audioSource.PlayOneShot(clickClip, unityVolume);
            }
            else
            {
                Vector3 pos = Camera.main != null ? Camera.main.transform.position : Vector3.zero;
                AudioSource.PlayClipAtPoint(clickClip, pos, unityVolume);
            }
        }
    }
}
