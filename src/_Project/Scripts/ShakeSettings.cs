/*
 * Inspector-editable DOTween shake parameters, exposed read-only; CutsceneAnimator passes them in
 * order to DOShakePosition each time its background shake restarts itself.
 */
using System;
using DG.Tweening;
using UnityEngine;

[Serializable]
public class ShakeSettings
{
    /// <summary>
    /// LoopDuration is one shake pass; CutsceneAnimator starts the next pass from OnComplete, so
    /// this sets the restart interval.
    /// </summary>
    [SerializeField] private float _loopDuratrion = 1f;
    [SerializeField] private float _strength = 1f;
    [SerializeField] private int _vibrato = 10;
    [SerializeField] private float _randomness = 90f;
    [SerializeField] private bool _snapping;
    [SerializeField] private bool _fadeOut = true;
    [SerializeField] private ShakeRandomnessMode _randomnessMode;

    public float LoopDuration => _loopDuratrion;
    public float Strength => _strength;
    public int Vibrato => _vibrato;
    public float Randomness => _randomness;
    public bool Snapping => _snapping;
    public bool FadeOut => _fadeOut;
    public ShakeRandomnessMode ShakeRandomnessMode => _randomnessMode;
}
