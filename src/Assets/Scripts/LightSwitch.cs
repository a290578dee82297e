/*
 * Controls a group of lights with one switch. Awake records each light's starting intensity and
 * any Animator on it. TurnOnLights and TurnOffLights flip the lights at once, play the switch
 * sound and raise onLightSwitch, and FadeLights tweens intensities with DOTween. FlickerOffLights
 * starts the switch's "FlickerOff" animation and waits for FinishAnimation or cancellation, and in
 * that window Update scales every light by the public intensity value. ResetLights returns the
 * lights to the starting state and intensities recorded in Awake.
 */
using DG.Tweening;
using System.Collections.Generic;
using UnityEngine;
using Yarn;
using Yarn.Unity;

public class LightSwitch : MonoBehaviour
{
    /// <summary>
    /// True from FlickerOffLights until FinishAnimation or ResetLights clears it, and only then
    /// does Update write intensities.
    /// </summary>
    private bool _animating;
    private Animator _switchAnimator;
    private SoundSource _switchSound;
    [SerializeField]
    private bool _startingState;

    [SerializeField, Tooltip("These lights will be turned controlled with the switch")]
    private List<Light> _lights;

    [SerializeField, Tooltip("Ease type used, when fading lights")]
    private Ease _ease;

    public List<Animator> _animators;

    public delegate void OnLightSwitch(bool toggle);
    public OnLightSwitch onLightSwitch;

    /// <summary>
    /// Each light's intensity as it was when Awake ran, indexed like _lights, and used by Update,
    /// FadeLights and ResetLights as the full-brightness reference.
    /// </summary>
    private List<float> _presetIntensities;
    
    /// <summary>
    /// Multiplier applied to every preset intensity while animating; a light with preset 2 and
    /// intensity 0.5 is set to 1.
    /// </summary>
    public float intensity;
    private float _cachedIntensity = 0;

	private void Update()
	{
		// Lights are written only when the value has changed, so a steady intensity costs nothing
		// per frame.
		if(_animating && _cachedIntensity != intensity)
        {
            for (int i = 0; i < _lights.Count; i++)
            {
                _lights[i].intensity = _presetIntensities[i] * intensity;
            }
            _cachedIntensity = intensity;
		}
	}

	private void Awake()
    {
        // With no lights there are no presets to index, so the component removes itself.
        if(_lights == null || _lights.Count <= 0)
        {
            ConDebug.LogWarning("LightSwitch " + name + " doesn't have any lights assigned. Destroying it.");
            Destroy(this);
            return;
		}
        _presetIntensities = new List<float>();

        for (int i = 0; i < _lights.Count; i ++)
        {
            Animator a = _lights[i].GetComponent<Animator>();
            if(a != null)
            {
                if (_animators == null) _animators = new List<Animator>();
                _animators.Add(a);
                // Animators on lights that start off go into playback mode, which is what
                // TurnOffLights also does.
                if (!_startingState) a.StartPlayback();
			}
            _lights[i].enabled = _startingState;
            _presetIntensities.Add(_lights[i].intensity);
        }

        _switchAnimator = GetComponent<Animator>();

        _switchSound = GetComponent<SoundSource>();
    }

    public void TurnOnLights()
	{
        ConDebug.Log("Turning on lights...");
        if(_animators != null && _animators.Count > 0)
		{
            foreach(var a in _animators)
            {
                a.StopPlayback();
			}
		}

        foreach (var l in _lights)
        {
            l.enabled = true;
        }

        if(_switchSound != null) _switchSound.PlaySound();

        onLightSwitch?.Invoke(true);
	}

    public void TurnOffLights()
    {
        ConDebug.Log("Turning off lights...");
        if (_animators != null && _animators.Count > 0)
        {
            foreach(var a in _animators)
            {
                a.StartPlayback();
			}
        }

        foreach(var l in _lights)
        {
            l.enabled = false;
        }

        if (_switchSound != null) _switchSound.PlaySound();

		onLightSwitch?.Invoke(false);
	}

    public async YarnTask ResetLights()
    {
        if (_switchAnimator != null)
        {
            // Clearing _animating stops Update from overwriting the presets restored below and
            // also ends any FlickerOffLights wait.
            _switchAnimator.SetTrigger("ResetFlicker");
            _animating = false;

            // Lights are restored only after the switch's base layer reaches a state tagged
            // "Idle".
            await YarnTask.WaitUntil(() => _switchAnimator.GetCurrentAnimatorStateInfo(0).IsTag("Idle"));
        }

        foreach (var l in _lights)
        {
            l.enabled = _startingState;
        }
        for (int i = 0; i < _lights.Count; i++)
        {
            _lights[i].enabled = _startingState;
            _lights[i].intensity = _presetIntensities[i];

            var animator = _lights[i].GetComponent<Animator>();
            if (animator != null)
            {
                // When turning the lights on, restart animated flickering;
                // when turning them off, stop it.
                if (_startingState)
                {
                    animator.StopPlayback();
                }
                else
                {
                    animator.StartPlayback();
                }
            }
        }
    }

    public async YarnTask FadeLights(float duration, float from = -1, float to = -1)
    {
		List<YarnTask> tasks = new List<YarnTask>();
        ConDebug.Log($"There are {_lights.Count} lights to fade.");
        for (int i = 0; i < _lights.Count; i++)
        {
            var light = _lights[i];
            ConDebug.Log($"Lighting up light {i}. Its name is {light.name}");
            // A value of -1 or lower means this light's preset, so FadeLights(1, 0) fades each
            // light from 0 up to its preset over one second.
            var finalTo = to <= -1 ? _presetIntensities[i] : to;
            var finalFrom = from <= -1 ? _presetIntensities[i] : from;

            light.intensity = finalFrom;
            light.enabled = true;
            // When the endpoints are equal, no tween is started and no wait is added.
            if (finalTo != finalFrom)
            {
                light
                    .DOIntensity(finalTo, duration)
                    .SetEase(_ease);

                tasks.Add(YarnTask.WaitUntil(() =>
                {
                    // A destroyed light counts as finished, so WhenAll does not wait on it.
                    if (light == null) return true;
                    return (finalTo > finalFrom && light.intensity >= finalTo) ||
                            (finalFrom > finalTo && light.intensity <= finalTo);
                }));
            }
        }

        await YarnTask.WhenAll(tasks);

        if(_animators != null && _animators.Count > 0)
		{
            foreach(var a in _animators)
            {
                a.StopPlayback();
			}
		}
	}

    /// <summary>
    /// Cancelling only shortens the wait; the lights are still switched off afterwards.
    /// </summary>
    public async YarnTask FlickerOffLights(System.Threading.CancellationToken token = default)
    {
        if (_animators != null && _animators.Count > 0)
        {
            foreach (var a in _animators)
            {
                a.StartPlayback();
            }
        }

        if (_switchAnimator != null)
        {
            _animating = true;

            _switchAnimator.SetTrigger("FlickerOff");

            // The wait ends when FinishAnimation or ResetLights clears _animating or when the
            // token is cancelled.
            await YarnTask.WaitUntil(() => !_animating || token.IsCancellationRequested);
        }
        else
        {
            ConDebug.LogWarning($"{name}: Light switch has no Animator, skipping flicker animation.");
        }

        // This also runs after a cancelled wait or a missing switch Animator, so the lights always
        // end up disabled.
        TurnOffLights();
	}

    /// <summary>
    /// Ends the FlickerOffLights wait and stops Update from applying intensity.
    /// </summary>
    public void FinishAnimation()
    {
        ConDebug.Log("Finished animating!");
        _animating = false;
    }
}
