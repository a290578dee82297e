using System;
using System.Collections.Generic;
using UnityEngine;
using FMODUnity;

// Manages sounds in the scene. Responsible for playing one shots, looping sounds, stopping sounds and enabling spatialization.
// Simple implementation for quick testing, some nuanced features might not be supported.

public class AudioManager : MonoBehaviour
{
    [Header("FMOD events")]

    [SerializeField, Tooltip("Bind all sound effects used in this scene.")]
    private SFX[] _sfx;
    [SerializeField, Tooltip("Bind all soundtrack used in these scene.")]
    private OST[] _ost;
    [SerializeField, Tooltip("Bind all ambience sounds in this scene.")]
    private Ambience[] _ambience;

    // Keeps track of sounds currently playing (e.g. Ambience, Music) and releases them on Destroy.
    internal List<FMOD.Studio.EventInstance> _eventStorage;
    internal List<StudioEventEmitter> _emitterStorage;

    [SerializeField, Tooltip("If not assigned, will be auto assigned during Awake.")]
    private InputHandler _inputHandler;

    /// <summary>
    /// PlayLoop repeats these null checks, so a loop requested before this Awake runs is still
    /// stored.
    /// </summary>
    void Awake()
    {
        if (_eventStorage == null)
        {
            _eventStorage = new List<FMOD.Studio.EventInstance>();
        }

        if (_emitterStorage == null)
        {
            _emitterStorage = new List<StudioEventEmitter>();
        }

        if (_inputHandler == null)
        {
             _inputHandler = FindFirstObjectByType<InputHandler>();

            if (_inputHandler == null)
            {
                ConDebug.LogWarning($"AudioManager is missing reference to the input handler!");
            }
        }
    }

    /// <summary>
    /// A sound missing from this scene is dropped silently. Volume 0.999 or more plays at full;
    /// lower values are clamped to 0..1, so 0.5 plays at half and a negative value is silent.
    /// </summary>
    public void PlayOneshot(Enums.SoundType type, int idx, Transform worldPos = null, float volume = 1f)
    {
        EventReference sound;

        try
        {
            sound = FindSound(type, idx);
        }
        catch (Exception) // Sound wasn't found in this scene, don't play it.
        {
            return;
        }

        // No world position given: play at the active agent, or the audio manager if neither exists.
        Vector3 pos = worldPos == null ? (_inputHandler == null || _inputHandler.GetActiveAgent() == null ? transform.position : _inputHandler.GetActiveAgent().transform.position) : worldPos.position;

        // Full volume: a plain one shot is enough.
        if (volume >= 0.999f)
        {
            RuntimeManager.PlayOneShot(sound, pos);
            return;
        }

        // Reduced volume: an instance lets us attenuate this one shot only.
        FMOD.Studio.EventInstance instance = RuntimeManager.CreateInstance(sound);
        instance.set3DAttributes(RuntimeUtils.To3DAttributes(pos));
        instance.setVolume(Mathf.Clamp01(volume));
        instance.start();
        instance.release(); // Auto-releases once it finishes.
    }

    /// <summary>
    /// Returns the invalid default instance when the sound isn't found, so callers should check
    /// isValid before using it.
    /// </summary>
    public FMOD.Studio.EventInstance PlayLoop(Enums.SoundType type, int idx)
    {
        FMOD.Studio.EventInstance instance = PlayLoopIndependent(type, idx);

        if (!instance.isValid())
        {
            return instance;
        }

        // Store and release on object removal in OnDestroy
        if (_eventStorage == null)
        {
            _eventStorage = new List<FMOD.Studio.EventInstance>();
        }

        _eventStorage.Add(instance);
        return instance;
    }

    /// <summary>
    /// The emitter must not be null: it is written to before anything else is done with it. Each
    /// call adds it to storage again, even if it is already there.
    /// </summary>
    public void PlayLoop(Enums.SoundType type, int idx, StudioEventEmitter emitter)
    {
        EventReference sound;

        try
        {
            sound = FindSound(type, idx);
        }
        catch (Exception) // Sound wasn't found in this scene, don't play it.
        {
            return;
        }

        emitter.EventReference = sound;

        // Store this emitter and release on object removal in OnDestroy
        if (_emitterStorage == null)
        {
            _emitterStorage = new List<StudioEventEmitter>();
        }

        _emitterStorage.Add(emitter);
        emitter.Play();
    }

    // Loops a sound, but doesn't add to event storage. Used for sounds that fade between scenes.
    public FMOD.Studio.EventInstance PlayLoopIndependent(Enums.SoundType type, int idx)
    {
        EventReference sound;

        try
        {
            sound = FindSound(type, idx);
        }
        catch (Exception) // Sound wasn't found in this scene, don't play it.
        {
            return default;
        }

        // Not stored here: nothing in this class stops or releases this instance, so the caller
        // owns it.
        FMOD.Studio.EventInstance instance = RuntimeManager.CreateInstance(sound);
        instance.start();

        return instance;
    }

    /// <summary>
    /// idx is cast to the enum of the given type, so the same number names different sounds for
    /// SFX, OST and Ambience. A null array makes Array.Find throw, which callers treat like a
    /// missing sound.
    /// </summary>
    private EventReference FindSound(Enums.SoundType type, int idx)
    {
        Sound sound = null;
        
        switch (type)
        {
            case Enums.SoundType.SFX:
                // Array.Find returns the first match; later entries with the same type are never
                // played.
                sound = Array.Find(_sfx, sound => sound.type == (Enums.SFXType)idx);
                break;
            case Enums.SoundType.OST:
                sound = Array.Find(_ost, sound => sound.type == (Enums.OSTType)idx);
                break;
            case Enums.SoundType.Ambience:
                sound = Array.Find(_ambience, sound => sound.type == (Enums.AmbienceType)idx);
                break;
        }

        // Also reached for a type not handled by the switch above.
        if (sound == null)
        {
            string soundName = "";
            switch (type)
            {
                case Enums.SoundType.SFX:
                    soundName = ((Enums.SFXType)idx).ToString();
                    break;
                case Enums.SoundType.OST:
                    soundName = ((Enums.OSTType)idx).ToString();
                    break;
                case Enums.SoundType.Ambience:
                    soundName = ((Enums.AmbienceType)idx).ToString();
                    break;
            }

            throw new Exception("Couldn't find sound of type " + type.ToString() + " and idx " + soundName + ", it doesn't seem to be allocated in Audio Manager.");
        }

        return sound.soundReference;
    }

    /// <summary>
    /// Runs from OnDestroy, so every loop started through PlayLoop ends with this manager.
    /// </summary>
    private void CleanUp()
    {
        // Stop all event instances
        foreach (var evt in _eventStorage)
        {
            // Release after stop lets FMOD free the instance once the fade-out has finished.
            evt.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            evt.release();
        }

        // Stop all emitters
        foreach (var emitter in _emitterStorage)
        {
            // Emitters are only stopped; they are components and are destroyed with their own
            // objects.
            emitter.Stop();
        }
    }

    void OnDestroy()
    {
        CleanUp();
    }
}
