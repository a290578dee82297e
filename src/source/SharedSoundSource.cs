using System.Collections.Generic;
using FMOD.Studio;
using UnityEngine;
using UnityEngine.SceneManagement;

// A sound source suited for looping sounds that persist across multiple scenes (e.g. OST, ambience shared by entire floors), since it uses DontDestroyOnLoad to persist between scene loads.
// Can specify a list of scenes to destroy on, and will otherwise be destroyed on the next scene unload once marked for destruction by an IDestroyable.
public class SharedSoundSource : SoundSource, IDestroyable
{
    bool _shouldBeDestroyed = false;

    [Header("Destroy when entering these scenes, otherwise will be destroyed by an IDestroyable.")]
    [SerializeField]
    private List<string> _destroyerScenes;

    /// <summary>
    /// Replaces SoundSource's Awake. PrepareSoundSource runs only after the duplicate check, so a
    /// duplicate never prepares or subscribes, and the first copy keeps playing across loads.
    /// </summary>
    void Awake()
    {
        SharedSoundSource[] soundSources = FindObjectsByType<SharedSoundSource>(FindObjectsSortMode.None);

        foreach (var obj in soundSources)
        {
            if (obj == this) // Don't compare against itself.
            {
                continue;
            }

            if (obj.name == name) // Destroy objects with same name for shared sounds.
            {
                // Destroy takes effect only at the end of the frame; disabling first keeps this
                // copy from playing in the meantime.
                enabled = false;
                Destroy(gameObject);
                return;
            }
        }

        // Subscribed before validation, so every path that rejects the setup must unsubscribe
        // again.
        SceneManager.sceneUnloaded += OnSceneUnloaded;
        SceneManager.sceneLoaded += OnSceneLoaded;

        DontDestroyOnLoad(this);
        PrepareSoundSource();
        return;
    }

    public void MarkForDestruction()
    {
        _shouldBeDestroyed = true;
    }

    /// <summary>
    /// Entering a listed scene destroys the source whether or not it was marked.
    /// </summary>
    public void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        foreach (string s in _destroyerScenes)
        {
            if (scene.name == s)
            {
                DestroyObject();
                return;
            }
        }
    }

    /// <summary>
    /// Once marked, the next unload of any scene destroys the source.
    /// </summary>
    public void OnSceneUnloaded(Scene scene)
    {
        if (!_shouldBeDestroyed)
        {
            return;
        }

        DestroyObject();
    }

    private void DestroyObject()
    {
        ConDebug.LogWarning($"Destroying object...");
        _event.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
        _event.release();
        // SceneManager events are static; without unsubscribing they would keep calling into the
        // destroyed object.
        SceneManager.sceneUnloaded -= OnSceneUnloaded;
        SceneManager.sceneLoaded -= OnSceneLoaded;
        Destroy(gameObject);
    }

    internal override void PrepareSoundSource()
    {
        // Validate shared sounds setup (can only be used for loops and ambiance)
        if (soundType == Enums.SoundType.SFX)
        {
            ConDebug.LogError($"{name}: is a SharedSoundSource, which persists throughout multiple scenes and should only be used for music and ambiance.");
            ConDebug.LogError($"Destroying shared sound source...");
            // Destroy(this) removes only this component, not the object.
            SceneManager.sceneUnloaded -= OnSceneUnloaded;
            SceneManager.sceneLoaded -= OnSceneLoaded;
            Destroy(this);
            return;
        }

        if (playType == Enums.SoundPlayType.OneShot)
        {
            ConDebug.LogError($"{name} is a SharedSoundSource, which persists throughout multiple scenes and should only be used on looped audio.");
            ConDebug.LogError($"Destroying shared sound source...");
            SceneManager.sceneUnloaded -= OnSceneUnloaded;
            SceneManager.sceneLoaded -= OnSceneLoaded;
            Destroy(this);
            return;
        }

        // Without spatial, the base setup adds no emitter and loops go through _event.
        if (_spatial)
        {
            ConDebug.LogWarning("SharedSoundSource doesnt support positional shared audio. Switching to non positional.");
            _spatial = false;
        }

        // All validation has passed, prepare audio setup.
        base.PrepareSoundSource();
    }

    /// <summary>
    /// Only loops play: one-shots are rejected while the setup is validated.
    /// </summary>
    public override void PlaySound()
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

        switch (playType)
        {
            case Enums.SoundPlayType.Loop: // For loops, currently always play as non positional.
                StopSound(); // Stop and release the previous instance before starting a new one
                // PlayLoopIndependent keeps the instance out of the AudioManager's storage, so
                // that manager's cleanup doesn't stop it; this source stops and releases it
                // itself.
                _event = _audioManager.PlayLoopIndependent(soundType, _soundIdx);

                ApplyStoredParameters();
                break;
        }
    }
}
