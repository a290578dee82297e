/*
 * Plays footstep sounds chosen by the current clothing style: Awake turns the inspector list into
 * a style-to-SoundSource lookup, ChangeActiveVariant picks the style, and PlaySound or
 * PlaySoundTurn plays it. The active scene's name sets a per-scene volume, where volume 0 means
 * silence, and decides whether turn-in-place steps are skipped.
 */
using System;
using System.Collections.Generic;
using FMODUnity;
using UnityEngine;
using UnityEngine.SceneManagement;

public class VariableSteps : MonoBehaviour
{
    public List<StepVariant> stepVariantsTemplate;
    /// <summary>
    /// Stays null when the template list is null or empty, so every PlaySound then logs the
    /// missing-sound warning.
    /// </summary>
    private Dictionary<ClothingID.ClothingStyle, SoundSource> _stepVariantsDict;

    [Serializable]
    public class StepVariant
    {
        public ClothingID.ClothingStyle stepType;
        public SoundSource soundSource;
    }

    [SerializeField]
    [Tooltip("In these scenes the step played by turn-in-place animations is muted.")]
    private List<string> _muteTurnStepsInScenes = new List<string>{"Ch02_Intro_VanessaHome"};

    [Serializable]
    public class SceneStepVolume
    {
        public string sceneName;
        [Range(0f, 1f)]
        public float volume = 0.35f;
    }

    [SerializeField]
    [Tooltip("In these scenes the steps are played quieter (volume 0-1, 0 = no steps).")]
    private List<SceneStepVolume> _stepVolumeInScenes = new List<SceneStepVolume>{ new SceneStepVolume { sceneName = "Ch02_End_BeforeClub", volume = 0f } };

    private ClothingID.ClothingStyle _currStepType = ClothingID.ClothingStyle.Traditional;

    private void Awake()
    {
        if (stepVariantsTemplate != null && stepVariantsTemplate.Count > 0)
        {
            _stepVariantsDict = new Dictionary<ClothingID.ClothingStyle, SoundSource>();
            foreach (var variant in stepVariantsTemplate)
            {
                // When two entries share a style, the first one in the list wins and later ones
                // are ignored.
                if (!_stepVariantsDict.ContainsKey(variant.stepType))
                {
                    _stepVariantsDict[variant.stepType] = variant.soundSource;
                }
            }
        }
    }

    public void ChangeActiveVariant(ClothingID.ClothingStyle stepType)
    {
        _currStepType = stepType;
    }

    public void PlaySoundTurn()
    {
        if (_muteTurnStepsInScenes != null)
        {
            var currentScene = SceneManager.GetActiveScene().name;
            if (_muteTurnStepsInScenes.Contains(currentScene))
            {
                return;
            }
        }
        PlaySound();
    }

    /// <summary>
    /// Returns the volume of the first entry whose scene name matches the active scene, or 1 when
    /// none matches or the list is null.
    /// </summary>
    private float GetSceneStepVolume()
    {
        if (_stepVolumeInScenes == null) return 1f;
        var currentScene = SceneManager.GetActiveScene().name;
        foreach (var entry in _stepVolumeInScenes)
        {
            if (entry != null && entry.sceneName == currentScene)
            {
                return entry.volume;
            }
        }
        return 1f;
    }

    public void PlaySound()
    {
        if (_stepVariantsDict != null && _stepVariantsDict.ContainsKey(_currStepType))
        {
            var soundSource = _stepVariantsDict[_currStepType];
            float volume = GetSceneStepVolume();
            // A volume of 0 or below returns without playing and without the warning, which is how
            // a scene entry with volume 0 mutes steps.
            if (volume <= 0f) return;
            // A null SoundSource registered for the style plays nothing and logs nothing.
            if (soundSource != null)
            {
                soundSource.OneShotVolume = volume;
                soundSource.PlaySound();
            }
        }
        else
        {
            ConDebug.LogWarning($"{name}: Doesnt have a sound source for shoe type: {_currStepType}.");
        }
    }
}
