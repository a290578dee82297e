/*
 * Rolls one die for an awaitable check and returns whether roll plus increment reaches the
 * threshold. The result is drawn before any animation, so the visuals only display it. RollDie
 * fades the canvas in, cycles random faces while shaking the die and playing a roll sound, and
 * shows the raw roll. When there is an increment it pulses the increment text and shows the sum.
 * It then plays a win or fail one-shot, tints the die and background, and pulses the die. The
 * cached roll sound is stopped by the roll itself, by HideDie and by OnDestroy; callers await
 * RollDie, then call HideDie to fade out.
 */
using DG.Tweening;
using FMODUnity;
using System.Collections.Generic;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Yarn.Unity;

public class DiceRoller : MonoBehaviour
{
    [Header("Visual die references")]
    [SerializeField] private TMP_Text _dieText;
    [SerializeField] private TMP_Text _thresholdText;
    [SerializeField] private TMP_Text _incrementText;
    [SerializeField] private RectTransform _dieTransform;
    [SerializeField] private CanvasFader _canvasFader;
    [SerializeField] private Image _background;

    [Header("Die number colors")]
    [SerializeField] private Color _animationColor;
    [SerializeField] private Color _bgAnimationColor;
    [SerializeField] private Color _successColor;
    [SerializeField] private Color _failColor;
    [SerializeField] private Color _positiveIncrement;
    [SerializeField] private Color _negativeIncrement;

    [SerializeField]
    [Tooltip("Since this dice roller handles animations, for simplicity it only handles one type of die")]
    private Die _die = Die.D12;

    [Header("Animation setup")]
    [SerializeField] private float _waitBetweenNumbersInSeconds = 0.1f;
    [SerializeField] private float _changeColorInSeconds = 0.2f;
    [SerializeField] private float _enlargeDieInSeconds = 0.1f;
    [SerializeField] private Ease _enlargeEase = Ease.InCubic;
    [SerializeField] private float _shrinkDieInSeconds = 0.2f;
    [SerializeField] private Ease _shrinkEase = Ease.OutCubic;
    [SerializeField] private float _enlargeToSize = 1.5f;

    [Header("Shaking animation")]
    [SerializeField] private bool _shakeDie = true;
    [SerializeField] private float _shakeStrength = 0.5f;
    [SerializeField] private int _shakeVibrato = 2;
    [SerializeField] private float _shakeRandomness = 50;

    public enum Die
    {
        D6 = 6,
        D12 = 12
    }

    #region FMOD dice rolling sound
    // The rolling dice SFX instance is cached so it can be stopped
    // when the roll completes or the UI hides.
    private const string RollEventGuid = "dca5b061-fbb1-46da-9c1e-4994bb8e907c";
    private const string WinEventGuid  = "e8629362-25e4-4766-896d-5a6430cdcf85";
    private const string FailEventGuid = "79138bb9-6f08-43b3-8ab3-d3f944031934";
    /// <summary>
    /// Holds the roll sound between StartRollSound and StopRollSound; it is reset to default once
    /// stopped.
    /// </summary>
    private FMOD.Studio.EventInstance _rollInstance;
    #endregion

    private void Start()
    {
        if (_dieText == null)
        {
            ConDebug.LogWarning("DiceRoller " + name + ": Missing die text.");
        }

        if (_thresholdText == null)
        {
            ConDebug.LogWarning("DiceRoller " + name + ": Missing threshold text.");
        }

        if (_incrementText == null)
        {
            ConDebug.LogWarning("DiceRoller " + name + ": Missing bonus text.");
        }

        if (_dieTransform == null)
        {
            ConDebug.LogWarning("DiceRoller " + name + ": Missing die traansform. Won't be able to animate the die.");
        }

        if (_canvasFader == null)
        {
            ConDebug.LogWarning("DiceRoller " + name + ": Missing canvas fader.");
        }

        if (_background != null)
        {
            // The inspector value is replaced by the background's own colour, so every roll
            // restores it after an earlier roll tinted it with an increment colour.
            _bgAnimationColor = _background.color;
        }
    }

    /// <summary>
    /// Rolls against threshold 5 with +1; on a D12, a roll of 4 gives 5 and passes. It then hides
    /// without awaiting.
    /// </summary>
    public async void TestDie()
    {
        _ = await RollDie(5, 1);
        HideDie().Forget();
    }

    public async YarnTask<bool> RollDie(int threshold, int increment, bool alwaysFail = false)
    {
        // A forced fail cannot happen when even a roll of 1 plus the increment reaches the
        // threshold, e.g. threshold 3 with increment 2. This only warns, and the roll below still
        // passes.
        if (alwaysFail && (1 + increment) >= threshold)
        {
            ConDebug.LogWarning($"The treshold {threshold} is smaller than the smallest possible roll of 1 + increment {increment} = {1 + increment}. The fail wil not happen!.");
        }

        // we can only count a fail if the threshold is large enough
        int roll = alwaysFail ? Random.Range(1, Mathf.Clamp(threshold - increment - 1, 1, (int)_die)) : Random.Range(1, (int)_die + 1);

        bool pass = roll + increment >= threshold;
        // _dieText gates the whole visual sequence. Without it the already decided result is
        // returned at once, with only a warning.
        if (_dieText != null)
        {
            // Cancel any in-flight tweens from a previous roll.
            _dieText.DOComplete();
            if (_dieTransform != null) _dieTransform.DOComplete();

            _dieText.text = "1";
            _dieText.color = _animationColor;
            if (_background != null)
            {
                _background.color = _bgAnimationColor;
            }
            if (_thresholdText != null)
            {
                _thresholdText.text = threshold.ToString();
            }

            if (_incrementText != null)
            {
                // An increment of zero shows as "0" in the negative colour, because only values
                // above zero get a plus sign and the positive colour.
                _incrementText.text = increment > 0 ? "+" + increment.ToString() : increment.ToString();
                _incrementText.color = increment > 0 ? _positiveIncrement : _negativeIncrement;
            }

            if (_canvasFader != null)
            {
                // A new CancellationToken is never cancelled, so the fade-in always finishes
                // before the die starts cycling.
                await _canvasFader.FadeCanvasGroup(true, token: new CancellationToken());
            }

            List<int> animationRolls = CreateAnimationRolls(_die);

            // We start the sound after the die becomes visible.
            StartRollSound();
            await PlayRollingDieAnimation(animationRolls);

            _dieText.text = roll.ToString();
            // With a zero increment the raw roll is final, so the increment pulse and the sum
            // display are skipped.
            if (increment != 0)
            {
                await PlayEnlargeAndShrinkDieAnimation(_incrementText != null ? _incrementText.transform : null, _enlargeToSize);
                _dieText.text = (roll + increment).ToString();
            }

            StopRollSound();

            PlaySound(pass ? WinEventGuid : FailEventGuid);

            // The colour tweens are not awaited; they run alongside the final die pulse.
            _dieText.DOColor(pass ? _successColor : _failColor, _changeColorInSeconds);
            if (_background != null)
            {
                Color newBgColor = pass ? _positiveIncrement : _negativeIncrement;
                // Only the RGB comes from the increment colour; the background keeps its current
                // alpha.
                newBgColor = new Color(newBgColor.r, newBgColor.g, newBgColor.b, _background.color.a);
                _background.DOColor(newBgColor, _changeColorInSeconds);
            }

            await PlayEnlargeAndShrinkDieAnimation(_dieTransform, _enlargeToSize);
        }
        else
        {
            ConDebug.LogWarning("DiceRoller " + name + ": Rolling dice without any vizualization, missing die text.");
        }

        return pass;
    }

    private void StartRollSound()
    {
        // Stop any leftover instance (e.g. aborted roll).
        StopRollSound();
        try
        {
            _rollInstance = RuntimeManager.CreateInstance(FMOD.GUID.Parse(RollEventGuid));
            _rollInstance.start();
        }
        catch (System.Exception e)
        {
            ConDebug.LogError("DiceRoller: couldn't play FMOD event " + RollEventGuid + ": " + e.Message);
        }
    }

    private void StopRollSound()
    {
        if (!_rollInstance.isValid())
        {
            return;
        }

        // ALLOWFADEOUT lets the sound fade rather than cut off. Resetting to default after release
        // makes later calls return at the isValid check.
        _rollInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
        _rollInstance.release();
        _rollInstance = default;
    }

    /// <summary>
    /// Stops and releases the roll sound if the object is destroyed mid-roll.
    /// </summary>
    private void OnDestroy()
    {
        StopRollSound();
    }

    private static void PlaySound(string eventGuid)
    {
        if (string.IsNullOrEmpty(eventGuid))
        {
            return;
        }
        try
        {
            RuntimeManager.PlayOneShot(FMOD.GUID.Parse(eventGuid));
        }
        catch (System.Exception e)
        {
            ConDebug.LogError("DiceRoller: couldn't play FMOD event " + eventGuid + ": " + e.Message);
        }
    }

    /// <summary>
    /// Integer division gives dieType/2 frames: 6 for a D12 and 3 for a D6. Each frame shows a face
    /// from 1 to the face count.
    /// </summary>
    private List<int> CreateAnimationRolls(Die dieType)
    {
        List<int> rolls = new();

        // we create only half the numbers as animation frames, could be increased
        for (int i = 0; i < ((int)dieType)/2; i++)
        {
            rolls.Add(Random.Range(1, (int)dieType + 1));
        }

        return rolls;
    }
    
    private async YarnTask PlayRollingDieAnimation(List<int> rollingNumbers)
    {
        if (_dieTransform != null && _shakeDie)
        {
            // The shake lasts frames times delay, e.g. 6 × 0.1 s = 0.6 s for a D12, matching the
            // number cycling. It is not awaited.
            _dieTransform.DOShakePosition(_waitBetweenNumbersInSeconds * rollingNumbers.Count, _shakeStrength, _shakeVibrato, _shakeRandomness);
        }
        foreach (int number in rollingNumbers)
        {
            _dieText.text = number.ToString();
            await YarnTask.Delay(System.TimeSpan.FromSeconds(_waitBetweenNumbersInSeconds));
        }
    }

    private async YarnTask PlayEnlargeAndShrinkDieAnimation(Transform trans, float enlargeSize)
    {
        if (trans == null)
        {
            return;
        }

        // Cancel any in-flight enlarge/shrink from a previous roll before
        // starting a new one.
        trans.DOComplete();

        // SetTarget(trans) ties the tween to the transform, so DOComplete on that transform
        // finishes it instantly.
        DOTween.To(() => trans.localScale, x => trans.localScale = x, new Vector3(enlargeSize, enlargeSize, enlargeSize), _enlargeDieInSeconds)
            .SetEase(_enlargeEase).SetTarget(trans);
        // Completion is detected by polling for the exact target x scale, not by awaiting the
        // tween; the shrink below waits for exactly 1 in the same way.
        await YarnTask.WaitUntil(() => trans.localScale.x == enlargeSize);

        DOTween.To(() => trans.localScale, x => trans.localScale = x, new Vector3(1f, 1f, 1f), _shrinkDieInSeconds)
            .SetEase(_shrinkEase).SetTarget(trans);
        await YarnTask.WaitUntil(() => trans.localScale.x ==1f);
    }

    /// <summary>
    /// Stops the roll sound even if a roll was cut short, then fades the canvas out. The die text
    /// and colours stay as they are until the next RollDie resets them.
    /// </summary>
    public async YarnTask HideDie()
    {
        // Always stop the dice rolling sound when the UI hides.
        StopRollSound();
        if (_canvasFader != null)
        {
            await _canvasFader.FadeCanvasGroup(false, token: new CancellationToken());
        }
    }
}
