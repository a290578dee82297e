/*
 * Lets Yarn dialogue play, stop and set parameters on named SoundSource objects, and set or fade
 * global FMOD Studio parameters. Sound commands look up the SoundSource by name on every call and
 * log a warning when none is found. Parameter commands all write through ApplyParameter, which
 * calls StudioSystem.setParameterByName. Fades run as coroutines stored per parameter name in
 * _parameterFades, so a new set or fade on the same name first stops the running one.
 */
using System.Collections;
using System.Collections.Generic;
using FMOD;
using FMODUnity;
using UnityEngine;
using Yarn.Unity;

/*Attach this to one gameObject in scene to enable setting fmod audio parameters via yarn and command calling.*/
public class AudioEvents : YarnEvents
{
    protected override void RegisterEvents()
    {
        if (_dialogueRunners.Length == 0) return;
        foreach (DialogueRunner dr in _dialogueRunners)
        {
            dr.AddCommandHandler<string>("playSound", PlaySound);
            dr.AddCommandHandler<string>("stopSound", StopSound);
            dr.AddCommandHandler<string, string, float>("setSoundParameter", SetSoundParameter);
            dr.AddCommandHandler<string, float>("setAudioParameter", SetAudioParameter);
            dr.AddCommandHandler<string, float, float>("fadeAudioParameter", FadeAudioParameter);
        }
    }

    protected override void UnRegisterEvents()
    {
        if (_dialogueRunners.Length == 0) return;
        foreach (DialogueRunner dr in _dialogueRunners)
        {
            dr.RemoveCommandHandler("playSound");
            dr.RemoveCommandHandler("stopSound");
            dr.RemoveCommandHandler("setSoundParameter");
            dr.RemoveCommandHandler("setAudioParameter");
            dr.RemoveCommandHandler("fadeAudioParameter");
        }
    }

    public void PlaySound(string name)
    {
        SoundSource soundSource = SoundSource.FindSoundSource(name);
        if (soundSource == null)
        {
            Debug.LogWarning($"playSound: SoundSource '{name}' nebyl ve scéně nalezen.");
            return;
        }

        soundSource.PlaySound();
	}

    public void SetSoundParameter(string name, string parameterName, float value)
    {
        SoundSource soundSource = SoundSource.FindSoundSource(name);
        if (soundSource == null)
        {
            Debug.LogWarning($"setSoundParameter: SoundSource '{name}' nebyl ve scéně nalezen.");
            return;
        }

        soundSource.SetParameter(parameterName, value);
    }

    public void StopSound(string name)
	{
        SoundSource soundSource = SoundSource.FindSoundSource(name);
        if (soundSource == null)
        {
            Debug.LogWarning($"stopSound: SoundSource '{name}' nebyl ve scéně nalezen.");
            return;
        }

        soundSource.StopSound();
    }

    // --- nastavení parametrů FMOD studia (voxely, globální parametry atd.) ---

    // rozjeté fady parametrů, aby šly při novém fadu přerušit
    private readonly Dictionary<string, Coroutine> _parameterFades = new Dictionary<string, Coroutine>();

    // setAudioParameter: jeden skok na cílovou hodnotu
    public void SetAudioParameter(string parameterName, float value)
    {
        // Stopping first matters because a running fade applies its value every frame and would
        // overwrite this jump on the next frame.
        StopParameterFade(parameterName);
        ApplyParameter(parameterName, value);
    }

    // fadeAudioParameter: plynulý přechod do cílové hodnoty za daný čas (sekundy)
    public void FadeAudioParameter(string parameterName, float target, float seconds)
    {
        StopParameterFade(parameterName);

        // The fade starts from the parameter's current value in FMOD; if that lookup fails,
        // nothing changes and no fade starts.
        RESULT result = RuntimeManager.StudioSystem.getParameterByName(parameterName, out float from);
        if (result != RESULT.OK)
        {
            Debug.LogWarning($"fadeAudioParameter: parametr '{parameterName}' nebyl nalezen ({result}).");
            return;
        }

        // A zero or negative duration becomes an immediate set, which also keeps elapsed / seconds
        // from dividing by zero.
        if (seconds <= 0f)
        {
            ApplyParameter(parameterName, target);
            return;
        }

        _parameterFades[parameterName] = StartCoroutine(FadeParameterRoutine(parameterName, from, target, seconds));
    }

    /// <summary>
    /// Example: from 0 to 1 over 2 s applies 0.5 once a second has elapsed; on the last frame
    /// elapsed can pass 2, and Clamp01 holds the blend at 1 instead of overshooting.
    /// </summary>
    private IEnumerator FadeParameterRoutine(string parameterName, float from, float to, float seconds)
    {
        float elapsed = 0f;
        while (elapsed < seconds)
        {
            elapsed += Time.deltaTime;
            ApplyParameter(parameterName, Mathf.Lerp(from, to, Mathf.Clamp01(elapsed / seconds)));
            yield return null;
        }

        // Applies the exact target after the loop, then drops its own entry so StopParameterFade
        // finds nothing to stop.
        ApplyParameter(parameterName, to);
        _parameterFades.Remove(parameterName);
    }

    /// <summary>
    /// The entry is removed even when no coroutine was found, leaving the dictionary without stale
    /// keys.
    /// </summary>
    private void StopParameterFade(string parameterName)
    {
        if (_parameterFades.TryGetValue(parameterName, out Coroutine running) && running != null)
            StopCoroutine(running);
        _parameterFades.Remove(parameterName);
    }

    /// <summary>
    /// Shared by the jump, every fade frame and the final step, so a failing name logs a warning on
    /// each call.
    /// </summary>
    private static void ApplyParameter(string parameterName, float value)
    {
        RESULT result = RuntimeManager.StudioSystem.setParameterByName(parameterName, value);
        if (result != RESULT.OK)
            Debug.LogWarning($"setAudioParameter: parametr '{parameterName}' nebyl nalezen ({result}).");
    }
}
