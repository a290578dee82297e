using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using FMODUnity;

// SoundSource is the object players place in their scene to hook up sounds.
// It implements all useful methods to play, stop, pause and resume sounds. Additionally supports some loop management, e.g. destroying all loop objects when switching scenes.
// Most settings here can be hidden, only "Spatial" has to be checked by the performing artist.
// Pass a sound type and index to the audio manager to play sounds. To support shared sound sources that persist across scenes we need to be able to overwrite some settings.

public class SoundSource : MonoBehaviour
{
	[HideInInspector] public Enums.SoundType soundType = Enums.SoundType.SFX;					// Type of sound source currently used for playback
	[HideInInspector] public Enums.SFXType sfxType;												// Sound Effect to play
	[HideInInspector] public Enums.OSTType ostType;												// OST to play
	[HideInInspector] public Enums.AmbienceType ambienceType;									// Environmental sound
	[HideInInspector] public Enums.StartOn startOn = Enums.StartOn.None;						// Play on awake or on trigger enter
	[HideInInspector] public Enums.SoundPlayType playType = Enums.SoundPlayType.OneShot;		// Control how audio is played

	[SerializeField] internal AudioManager _audioManager;										// Reference to audio manager

	[SerializeField, Tooltip("Is this sound a loop that needs to be placed in the scene?")]
	internal bool _spatial;	// Toggles spatialization

	internal StudioEventEmitter _emitter;						// Emitter component for managing positional loops only
	internal FMOD.Studio.EventInstance _event;				// Event instance for non positional loops

	/// <summary>
	/// Fixed by PrepareSoundSource from the enum field that matches soundType; changing those
	/// fields later has no effect until it runs again.
	/// </summary>
	internal int _soundIdx;					// Internal sound index (custom value depending on use case) for playing values on audio manager
	Coroutine _pauseFade;                   // Running pause/resume fade

	/// <summary>
	/// Used only for one-shots; AudioManager plays 0.999 or more at full volume.
	/// </summary>
	public float OneShotVolume { get; set; } = 1f;

	private void Awake()
	{
		PrepareSoundSource();
	}

	/// <summary>
	/// With no AudioManager the component disables itself, and Start and PlaySound then do nothing.
	/// </summary>
	internal virtual void PrepareSoundSource()
	{
		if (_audioManager == null)
		{
			_audioManager = FindFirstObjectByType<AudioManager>();
            if (_audioManager == null)
            {
                ConDebug.LogError($"No audio manager could be found in the scene! Turning off audio source {name}");
                enabled = false;
                return;
            }
        }

		switch (soundType)
		{
			case Enums.SoundType.SFX:
				_soundIdx = (int)sfxType;
				break;
			
			case Enums.SoundType.OST:
				_soundIdx = (int)ostType;
				break;
			
			case Enums.SoundType.Ambience:
				_soundIdx = (int)ambienceType;
				break;
		}

		// _emitter stays null for every other setup.
		if (_spatial && playType == Enums.SoundPlayType.Loop) // Only loops can be positional
		{
			_emitter = GetComponent<StudioEventEmitter>();

			if (_emitter == null)
			{
				_emitter = gameObject.AddComponent<StudioEventEmitter>();
			}
		}

        if (startOn == Enums.StartOn.OnTrigger && GetComponent<Collider>() == null) // Check for collider if play on trigger enter
        {
            ConDebug.LogError("Sound source " + name + " is set to play on trigger enter, but there is no trigger on the object!");
        }

        if (startOn == Enums.StartOn.OnTimer) // Has no methodology yet.
        {
            ConDebug.LogWarning("Playing sound on a timer is not supported yet. Implement it first.");
        }
    }

    void Start()
    {
        if (!enabled)
        {
            return;
        }

        // Played in Start, after the Awake calls of the loaded scene, so the AudioManager has
        // already found its input handler.
        if (startOn == Enums.StartOn.None)
        {
            PlaySound();
        }
    }

    // Play sound in a variety of control setups.
    public virtual void PlaySound()
    {
        if (!enabled)
        {
            return;
        }

        if (_audioManager == null)
        {
            _audioManager = FindFirstObjectByType<AudioManager>();
            if (_audioManager == null)
            {
                ConDebug.LogError($"No audio manager could be found in the scene! Turning off audio source {name}");
                enabled = false;
                return;
            }
        }

        if (_audioManager == null)
        {
            return;
        }

        // One-shots overlap each other. A non positional loop replaces its previous instance,
        // while a positional loop reuses the one emitter.
        switch (playType)
        {
            case Enums.SoundPlayType.OneShot: // For oneshots, choose if they are positional or not.
                _audioManager.PlayOneshot(soundType, _soundIdx, _spatial ? transform : null, OneShotVolume);
                break;
            
            case Enums.SoundPlayType.Loop: // For loops, choose if they are positional or not.
                if (_spatial)
                {
                    _audioManager.PlayLoop(soundType, _soundIdx, _emitter);
                }
                else
                {
                    StopSound(); // Stop and release the previous instance before starting a new one
                    _event = _audioManager.PlayLoop(soundType, _soundIdx); // Not positional, use instance and store it for later calls (e.g. pausing/resuming sound)
                }

                ApplyStoredParameters(); // Re-apply shared parameters when audio is recreated.
                break;
        }
    }

    /// <summary>
    /// A paused loop still counts as playing: FMOD reports pausing separately from the playback
    /// state.
    /// </summary>
    public bool IsPlaying
    {
        get
        {
            if (playType != Enums.SoundPlayType.Loop) // Oneshots aren't tracked.
            {
                return false;
            }

            if (_spatial)
            {
                return _emitter != null && _emitter.IsPlaying();
            }

            if (!_event.isValid())
            {
                return false;
            }

            _event.getPlaybackState(out FMOD.Studio.PLAYBACK_STATE state);
            // STOPPING counts as stopped, so the result is false right after StopSound, while the
            // fade-out is still heard.
            return state != FMOD.Studio.PLAYBACK_STATE.STOPPED && state != FMOD.Studio.PLAYBACK_STATE.STOPPING;
        }
    }

    void OnDestroy()
    {
        if (playType == Enums.SoundPlayType.Loop && !_spatial && _event.isValid()) // Release non positional loops on destroy.
        {
            _event.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            _event.release(); // Manual release for non positional loops that are placed in the scene
        }
        else if (playType == Enums.SoundPlayType.Loop && _spatial && _emitter is not null)
        {
            _emitter.Stop();
        }
    }

    /// <summary>
    /// Does nothing for one-shots, which aren't tracked.
    /// </summary>
    public virtual void StopSound()
    {
        if (playType != Enums.SoundPlayType.Loop)
        {
            return;
        }

        if (_spatial)
        {
            if (_emitter != null)
            {
                _emitter.Stop();
            }
        }
        else
        {
            if (_event.isValid())
            {
                _event.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                _event.release(); // Manual release for non positional loops that are placed in the scene
            }
        }
    }

    // Pause/resume with a fade. Only non positional loops support this.

    public bool SupportsPause => playType == Enums.SoundPlayType.Loop && !_spatial;

    /// <summary>
    /// Fades to silence, then pauses. ResumeSound unpauses first so the fade-in is heard, and
    /// always goes back to volume 1, not to the volume the loop had before pausing.
    /// </summary>
    public void PauseSound(float fadeSeconds = 0.6f)
    {
        if (!SupportsPause || !_event.isValid())
        {
            return;
        }

        StartPauseFade(0f, fadeSeconds, pauseAtEnd: true);
    }

    public void ResumeSound(float fadeSeconds = 0.8f)
    {
        if (!SupportsPause || !_event.isValid())
        {
            return;
        }

        _event.setPaused(false);
        StartPauseFade(1f, fadeSeconds, pauseAtEnd: false);
    }

    void StartPauseFade(float targetVolume, float seconds, bool pauseAtEnd)
    {
        // Cancels a running fade, so a pause and a resume never fight over the volume.
        if (_pauseFade != null)
        {
            StopCoroutine(_pauseFade);
        }

        // Coroutines can't run on an inactive object, so the end state is applied right away.
        if (!isActiveAndEnabled)
        {
            _event.setVolume(targetVolume);
            _event.setPaused(pauseAtEnd);
            return;
        }

        _pauseFade = StartCoroutine(FadeVolume(targetVolume, seconds, pauseAtEnd));
    }

    /// <summary>
    /// Starts from the current volume, so an interrupted fade carries on from where it stopped.
    /// Pausing from 0.5 over 0.6 s gives 0.25 after 0.3 s. With a length of 0 or less it jumps
    /// straight to the target.
    /// </summary>
    IEnumerator FadeVolume(float target, float seconds, bool pauseAtEnd)
    {
        _event.getVolume(out float start);
        float t = 0f;
        while (t < seconds && _event.isValid())
        {
            t += Time.unscaledDeltaTime; // Unscaled, so the fade runs while time is paused
            _event.setVolume(Mathf.Lerp(start, target, Mathf.Clamp01(t / seconds)));
            yield return null;
        }
        if (_event.isValid())
        {
            _event.setVolume(target);
            _event.setPaused(pauseAtEnd);
        }
        _pauseFade = null;
    }

    // Parameters set for all sound sources. They are re-applied whenever a loop is (re)created, so it doesn't come back at its editor defaults.
    static readonly Dictionary<string, float> _sharedLocalParameters = new Dictionary<string, float>();

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)] // Forget everything when entering Play mode without a domain reload
    private static void ResetSharedParameters()
    {
        _sharedLocalParameters.Clear();
    }

    // Sets the parameter on every active loop in the scene, and on loops created later.
    public static void SetLocalParameterEverywhere(string parameterName, float value)
    {
        if (string.IsNullOrEmpty(parameterName))
        {
            return;
        }

        // Static, so values outlive scene loads; the last value for a name wins.
        _sharedLocalParameters[parameterName] = value;

        foreach (SoundSource source in FindObjectsByType<SoundSource>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            // Live loops move with their seek speed. Inactive sources and positional loops that
            // aren't playing are skipped, and they get the value only when PlaySound recreates
            // their loop.
            source.ApplyLocalParameter(parameterName, value, ignoreSeekSpeed: false);
        }
    }

    // Re-applies all stored parameters to this loop.
    internal void ApplyStoredParameters()
    {
        foreach (var pair in _sharedLocalParameters)
        {
            // Seek speed is ignored, so a new loop starts at the value at once rather than sliding
            // to it.
            ApplyLocalParameter(pair.Key, pair.Value, ignoreSeekSpeed: true);
        }
    }

    private void ApplyLocalParameter(string parameterName, float value, bool ignoreSeekSpeed)
    {
        if (playType != Enums.SoundPlayType.Loop)
        {
            return; // Oneshots have no local parameters
        }

        if (_spatial)
        {
            // Applied to the emitter only while it plays.
            if (_emitter != null && _emitter.IsPlaying())
            {
                _emitter.SetParameter(parameterName, value, ignoreSeekSpeed);
            }
        }
        else if (_event.isValid())
        {
            _event.setParameterByName(parameterName, value, ignoreSeekSpeed);
        }
    }

    /// <summary>
    /// Affects this source only and isn't stored, so it is lost when the loop is recreated.
    /// </summary>
    public void SetParameter(string parameterName, float value)
    {
        if (_spatial)
        {
            if (_emitter == null)
            {
                return;
            }

            _emitter.SetParameter(parameterName, value);
            return;
        }

        if (!_event.isValid())
        {
            ConDebug.LogWarning($"{name}: can't set parameter {parameterName}, the sound is not playing.");
            return;
        }

        var result = _event.setParameterByName(parameterName, value);
        if (result != FMOD.RESULT.OK)
        {
            ConDebug.LogWarning($"{name}: couldn't set parameter {parameterName} to {value}: {result}");
        }
    }

    // Find a sound source by name in the scene
    public static SoundSource FindSoundSource(string name)
    {
        // Inactive objects are skipped. With duplicate names, which one is returned is
        // unspecified; returns null when none matches.
        foreach (SoundSource source in FindObjectsByType<SoundSource>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            if (source.name == name)
            {
                return source;
            }
        }

		return null;
    }

	// Validate and control play enter methodology
	private void OnTriggerEnter(Collider other)
	{
		if (startOn != Enums.StartOn.OnTrigger)
		{
			return;
		}

		// Fires on every entry, so a one-shot plays again and a loop restarts each time the player
		// comes back in.
		if (other.CompareTag("Player"))
		{
			PlaySound();
		}
	}
}
