/*
 * Shows a time of day on a TextMeshPro text. StartClock records the real start time. From then on,
 * each unpaused frame interpolates linearly from the start time over the computed pass time across
 * _duration real minutes. When progress reaches 1, the registered finish callbacks run once.
 * SetUpClock only stores the configuration, so StartClock must follow it for the new values to
 * apply. Pausing shifts the recorded start so paused time is not counted. The tween IDs are only
 * killed, paused or played here by name.
 */
using UnityEngine;
using TMPro;
using DG.Tweening;

public class DigitalClockScreen : MonoBehaviour
{
    [SerializeField] TextMeshPro digitalText;
    /// <summary>
    /// True shows hh:mm:ss; false drops the seconds.
    /// </summary>
    [SerializeField] bool showClock = true;

    [Header("Model configuration")]
    [SerializeField] bool _showMinutes;
    [SerializeField] bool _showSeconds;

    [Header("Animation configuration")]
    [SerializeField, Tooltip("When should the clock start")]
    ClockTime _startTime;
    [SerializeField, Tooltip("When should the clock stop")]
    BasicTime _endTime;
    [SerializeField, Tooltip("The real time that should pass in minutes")]
    float _duration;
    [SerializeField, Tooltip("If this is true, end time is the time that passes during duration, the clock would then stop at startime + endtime.")]
    bool _endTimeAsTimePassed = true;
    /// <summary>
    /// Derived value, overwritten in Awake and by every CalculateTimePassed call.
    /// </summary>
    [SerializeField, Tooltip("Don't change this value, it shows by how much time the clock changes (endTime - startTime)")]
    BasicTime _passTime;

    const string _hourTween = "HourRotate";
    const string _minuteTween = "MinuteRotate";
    const string _secondTween = "SecondRotate";

    PlayerControls _controls;

    public delegate void OnFinishedClock();
    OnFinishedClock _onFinishedClock;

    float animationStartTime;
    bool isAnimating;
    bool isPaused;
    /// <summary>
    /// Real time when the current pause began, used by ResumeClock to shift animationStartTime.
    /// </summary>
    float pauseStartTime;

    public enum DisplayMode
    {
        Digital
    }

    void Awake()
    {
        _passTime = new BasicTime(0, 0, 0);
    }

    void Start()
    {
        if (digitalText != null)
        {
            digitalText.alignment = TextAlignmentOptions.Center;
        }

        StartClock();
    }

    void Update()
    {
        if (isAnimating)
        {
            // While paused, the last shown text stays on screen because the static display is
            // skipped too.
            if (!isPaused) UpdateAnimatedDigitalDisplay();
            return;
        }

        UpdateDigitalDisplay();
    }

    public void SetDisplayMode(DisplayMode mode)
    {
        if (digitalText != null)
        {
            digitalText.gameObject.SetActive(mode == DisplayMode.Digital);
        }
    }

    void UpdateDigitalDisplay()
    {
        if (digitalText == null)
        {
            return;
        }

        // Without an animation this shows the start time, and a missing start time shows 00:00:00.
        int hours = _startTime != null ? _startTime.hours : 0;
        int minutes = _startTime != null ? _startTime.minutes : 0;
        int seconds = _startTime != null ? _startTime.seconds : 0;


        string timeString = showClock ? $"{hours:00}:{minutes:00}:{seconds:00}" : $"{hours:00}:{minutes:00}";
        digitalText.text = timeString;
    }

    /// <summary>
    /// Recomputes _passTime in the editor so the inspector shows the difference after each edit.
    /// </summary>
    void OnValidate()
    {
        SetModelToStartTime();
        CalculateTimePassed();
    }

    public void SetUpClock(ClockTime start, BasicTime end, float duration, bool endTimeAsPassTime = true, OnFinishedClock onFinishedClock = null)
    {
        _startTime = start;
        _endTime = end;
        _duration = duration;
        _endTimeAsTimePassed = endTimeAsPassTime;

        if(onFinishedClock != null)
        {
            // Callbacks are combined with +=, so several calls register several handlers. All of
            // them run together when the clock finishes.
            _onFinishedClock += onFinishedClock;
        }
    }

    public void StartClock()
    {
        SetModelToStartTime();
        CalculateTimePassed();

        animationStartTime = Time.time;
        isAnimating = true;
        isPaused = false;
    }

    /// <summary>
    /// In pass-time mode, end is the duration itself: start 08:00:00 with end 1:30:00 stops at
    /// 09:30:00. Otherwise the difference is taken field by field with borrows and wraps past
    /// midnight. For example, 22:50:40 to 01:10:20 gives hours 3, the minute borrow brings that to
    /// 2 with minutes 20, and the second borrow gives minutes 19 and seconds 40, which is 2:19:40.
    /// </summary>
    void CalculateTimePassed()
    {
        if (_endTimeAsTimePassed)
        {
            _passTime = new BasicTime(_endTime.hours, _endTime.minutes, _endTime.seconds);
            return;
        }
        // Calculate the time diference between the two
        _passTime.hours = _startTime.hours <= _endTime.hours ? _endTime.hours - _startTime.hours : 24 - _startTime.hours + _endTime.hours;
        if (_startTime.minutes > _endTime.minutes)
        {
            if (_passTime.hours <= 0)
            {
                _passTime.hours += 24;
            }
            _passTime.hours -= 1;
        }
        _passTime.minutes = _startTime.minutes <= _endTime.minutes ? _endTime.minutes - _startTime.minutes : 60 - _startTime.minutes + _endTime.minutes;
        if (_startTime.seconds > _endTime.seconds)
        {
            // With no hours or minutes left, borrowing would go negative, so a full day is added.
            // For example, 10:00:30 to 10:00:10 becomes 23:59:40.
            if (_passTime.hours <= 0 && _passTime.minutes <= 0)
            {
                _passTime.hours += 24;
            }
            if (_passTime.minutes <= 0)
            {
                _passTime.minutes += 60;
                _passTime.hours -= 1;
            }
            _passTime.minutes--;
        }
        _passTime.seconds = _startTime.seconds <= _endTime.seconds ? _endTime.seconds - _startTime.seconds : 60 - _startTime.seconds + _endTime.seconds;
    }

    void SetModelToStartTime()
    {
        // Passing false kills the tweens without jumping them to their end values.
        DOTween.Kill(_hourTween, false);
        DOTween.Kill(_minuteTween, false);
        DOTween.Kill(_secondTween, false);
    }

    void OnFinishedClockInternal()
    {
        if (_onFinishedClock == null) return;
        _onFinishedClock.Invoke();
        // Clearing after invoking keeps the callbacks from firing again on later frames, where
        // progress stays clamped at 1.
        _onFinishedClock = null;
    }

    public void PauseClock()
    {
        // Only the first pause records the time, so repeated pause calls do not shorten the
        // counted pause.
        if (!isPaused) pauseStartTime = Time.time;
        isPaused = true;
        DOTween.Pause(_hourTween);
        if (_showMinutes)
        {
            DOTween.Pause(_minuteTween);
        }
        if (_showSeconds)
        {
            DOTween.Pause(_secondTween);
        }
    }

    public void ResumeClock()
    {
        // Moving the start forward by the paused span excludes it. Paused from 10s to 15s, the
        // start moves 5s later.
        if (isPaused) animationStartTime += Time.time - pauseStartTime;
        isPaused = false;
        DOTween.Play(_hourTween);
        if (_showMinutes)
        {
            DOTween.Play(_minuteTween);
        }
        if (_showSeconds)
        {
            DOTween.Play(_secondTween);
        }
    }


    void UpdateAnimatedDigitalDisplay()
    {
        if (digitalText == null)
        {
            return;
        }

        if (_startTime == null || _passTime == null || _duration <= 0f)
        {
            return;
        }

        // The duration is in minutes, so it is multiplied by 60 to get seconds.
        float progress = Mathf.Clamp01((Time.time - animationStartTime) / (_duration * 60));
        // Convert start and pass time to total seconds

        int startTotal = _startTime.hours * 3600 + _startTime.minutes * 60 + _startTime.seconds;
        int passTotal = _passTime.hours * 3600 + _passTime.minutes * 60 + _passTime.seconds;

        // Start 08:00:00 is 28800 s and pass 1:00:00 is 3600 s; at half progress this gives 30600
        // s, shown as 08:30:00.
        int currentTotalSeconds = startTotal + Mathf.RoundToInt(passTotal * progress);

        // Convert back to hh:mm:ss
        int hours = (currentTotalSeconds / 3600) % 24;
        int minutes = (currentTotalSeconds / 60) % 60;
        int seconds = currentTotalSeconds % 60;

        string timeString = showClock ? $"{hours:00}:{minutes:00}:{seconds:00}" : $"{hours:00}:{minutes:00}";
        digitalText.text = timeString;

        if (progress >= 1f)
        {
            OnFinishedClockInternal();
        }
    }
}
