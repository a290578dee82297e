using FMOD.Studio;
using UnityEngine;

// Handles animation events for footsteps (e.g. play sound effect) emitted by characters.
// Supports ignoring events whose clip has a small weight in the animator mix, and throttling sound effects emitted in a short time frame.

[RequireComponent(typeof(SoundSource))]
public class FootstepAnimationEvent : MonoBehaviour
{
    [SerializeField, Tooltip("If not assigned, the SoundSource on this object is used.")]
    private SoundSource _source;

    [SerializeField, Min(0), Tooltip("Steps closer together than this (in seconds) are treated as one. 0 = off.")]
    private float _minInterval = 0.15f;

    /// <summary>
    /// Far in the past, so the first step is never throttled.
    /// </summary>
    private float _lastStepTime = -100f;

    [SerializeField, Range(0, 1), Tooltip("The event is ignored if its clip has a smaller weight in the animator mix. 0 = off.")]
    private float _minClipWeight;

    void Awake()
    {
        if (_source == null)
        {
            _source = GetComponent<SoundSource>();
        }
    }

    /// <summary>
    /// The animation event calls this by name. With a walk clip at weight 0.2 and a run clip at 0.8
    /// and _minClipWeight at 0.5, only the run clip's steps play.
    /// </summary>
    public void Footstep(AnimationEvent animationEvent)
    {
        if (_minClipWeight > 0.0f)
        {
            if (animationEvent.animatorClipInfo.weight < _minClipWeight)
            {
                return;
            }
        }

        // Throttle same-frame double triggers
        if (Time.time - _lastStepTime < _minInterval)
        {
            return;
        }

        _lastStepTime = Time.time;

        if (_source != null)
        {
            _source.PlaySound();
        }
    }
}
