/*
 * Handles the player's endurance and the feedback it drives. Each change is turned into a fraction
 * of initialValue, and that fraction sets the percentage text and its colour, the volume weight,
 * an animator float and a local FMOD stress parameter. Listeners of onResourceChanged get that
 * fraction, not the raw value. Large single changes show a hit screen. Being watched swaps
 * depletionRate for a separate rate, and the normal rate is cached at setup so it can be restored.
 */
using DG.Tweening;
using FMODUnity;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;

public class Endurance : Resource
{
    [Header("Endurance")] [SerializeField] private TMP_Text _text;
    [SerializeField] private TMP_Text _debugText;
    [SerializeField] private Volume _volume;
    [SerializeField] private Animator _enduranceAnimator;
    [SerializeField] private HitScreen _enduranceHitScreen;

    [Header("Hit screen settings")] [SerializeField] [Tooltip("At what size difference should the hit screen appear.")]
    private float _hitScreenTreshold = 5f;
    [SerializeField] [Tooltip("Reference max hit size, used for changing to value between 0 and 1")]
    private float _hitMaxReference = 20f;

    [Header("Watched settings")]
    [SerializeField] private float _depletionRateWhenWatched;

    [Header("Text settings")]
    [SerializeField] private Color _lowEnduranceTextColor = new Color(1f, 97f / 255f, 122f / 255f);
    [SerializeField] private Color _startEnduranceTextColor = Color.white;
    [SerializeField] private int _colorThresholdPercent = 20;

    [Header("Audio")]
    [SerializeField] [Tooltip("Local FMOD parameter (0 = calm, 1 = total stress) set on all playing loops, it follows the endurance. Empty = off. The smoothing is the Seek Speed of the parameter in FMOD.")]
    private string _stressParameterName = "stres";
    private float _cachedNormalDepletionRate;
    private float _cachedRateWhenWatched;




    /// <summary>
    /// The base dialogue wiring runs first. The caching below still runs even if the base disabled
    /// the component for lacking a dialogue runner.
    /// </summary>
    internal override void ResourceSetUp()
    {
        base.ResourceSetUp();
        _cachedRateWhenWatched = _depletionRateWhenWatched;
        _cachedNormalDepletionRate = depletionRate;
    }

    private void OnValidate()
    {
        // Keeps the type fixed in the editor so the ResourceTracker files this component under
        // Endurance.
        resourceType = ResourceType.Endurance;
    }

    #region Resource interface

    public override void OnResourceChanged(float val)
    {
        var newVal = MathUtils.MapZero(val, initialValue, 1);
        if (_text != null)
        {
            // The cast truncates toward zero. For example, a fraction of 0.199 shows 19% and, with
            // the default 20% threshold, takes the low colour.
            var percent = (int)(newVal * 100);
            _text.text = percent + "%";

            if (percent <= _colorThresholdPercent)
            {
                _text.color = _lowEnduranceTextColor;
            }
            else
            {
                _text.color = _startEnduranceTextColor;
            }
        }

        if (_debugText != null) _debugText.text = val.ToString();
        //POST PROCESSING
        if (_volume != null) _volume.weight = 1 - newVal;
        //ANIMATOR
        if (_enduranceAnimator != null) _enduranceAnimator.SetFloat("Endurance", newVal);

        // Stress is the inverse of the fraction, clamped so it stays between 0 and 1. At a
        // fraction of 0.25 the parameter gets 0.75.
        SetStressParameter(1 - Mathf.Clamp01(newVal));

        onResourceChanged?.Invoke(newVal);
    }

    #endregion

    public override void UpdateResourceValue(float val)
    {
        // The base applies the change and fires its events first. The rest only looks at the size
        // of this change, not at the new value.
        base.UpdateResourceValue(val);
        var isNegative = false;
        if (val < 0)
        {
            isNegative = true;
            val = -val;
        }

        // With the defaults, a change of 5 or more in either direction shows the hit screen. The
        // sign is passed separately so the screen knows whether it was a loss.
        if (_enduranceHitScreen != null && val >= _hitScreenTreshold)
        {
            var mappedValue = MathUtils.MapZero(val, _hitMaxReference, 1);
            ConDebug.Log($"Mapped intensity from {val} to {mappedValue}.");
            if (mappedValue > 1) mappedValue = 1;
            _enduranceHitScreen.ShowHitScreen(mappedValue, isNegative);
        }
    }

    private void SetStressParameter(float stress)
    {
        if (string.IsNullOrEmpty(_stressParameterName)) return;
        SoundSource.SetLocalParameterEverywhere(_stressParameterName, stress);
    }

    private void OnDestroy()
    {
        // Returns the stress parameter to calm so playing loops are not left at the last stress
        // level after this object is gone.
        if (!string.IsNullOrEmpty(_stressParameterName))
            SoundSource.SetLocalParameterEverywhere(_stressParameterName, 0f);
    }

    public void OnPlayerStartedBeingWatched()
    {
        depletionRate = _depletionRateWhenWatched;
    }

    public void OnPlayerStoppedBeingWatched()
    {
        depletionRate = _cachedNormalDepletionRate;
    }

    public void ChangeDepletionRateWhenWatched(float value)
    {
        // Equality with the watched rate is how "currently watched" is detected. In that case the
        // new rate takes effect immediately.
        if (depletionRate == _depletionRateWhenWatched)
        {
            depletionRate = value;
        }
        _depletionRateWhenWatched = value;
    }

    #region IResettable interface

    public override Yarn.Unity.YarnTask ResetObject()
    {
        if (_resetOnLevelReset)
        {
            StopDepletingResourceOverTime();
            _depletionPaused = false;
            ResetResource();
            _depletionRateWhenWatched = _cachedRateWhenWatched;
        }

        return Yarn.Unity.YarnTask.CompletedTask;
    }

    #endregion

}
