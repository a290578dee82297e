/*
 * Animates an analog clock model from a start time across an elapsed span, over a real-time
 * duration given in minutes. SetModelToStartTime poses the hands absolutely, CalculateTimePassed
 * turns start and end into the span kept in _passTime, and StartClockAnimation adds that span as
 * extra rotation to the hands with linear tweens of equal length. SetUpClock stores settings and a
 * finish callback, and StartClock runs the three steps in order. Tweens are reached by fixed
 * string ids for pause, resume and restart.
 */
using DG.Tweening;
using UnityEngine;

#region Structs

/// <summary>
/// A plain hour, minute and second triple, used both as an end time and as an elapsed span; unlike
/// ClockTime its fields have no inspector ranges.
/// </summary>
[System.Serializable]
public class BasicTime
{
    public int hours;
    public int minutes;
    public int seconds;

    public BasicTime(int h, int m, int s)
    {
        hours = h;
        minutes = m;
        seconds = s;
    }
}

[System.Serializable]
public class ClockTime
{
    [Range(0, 23)]
    public int hours;
    [Range(0, 59)]
    public int minutes;
    [Range(0, 59)]
    public int seconds;

    /// <summary>
    /// Maps 24-hour values onto the dial, so 15 gives 3 and 12 gives 0.
    /// </summary>
    public int HoursInClockFormat() => hours % 12;
}

#endregion

public class Clock : MonoBehaviour
{
    [System.Serializable]
    public enum Axis
    {
        X,
        Y,
        Z
    }

    #region Fields

    [Header("Clock hands")]
    [SerializeField, Tooltip("Rotation of this object must be set to zero!")] private Transform _hourHand;
    [SerializeField, Tooltip("Rotation of this object must be set to zero!")] private Transform _minuteHand;
    [SerializeField, Tooltip("Rotation of this object must be set to zero!")] private Transform _secondHand;
    
    [Header("Model configuration")]
    [SerializeField] private bool _showMinutes = false;
    [SerializeField] private bool _showSeconds = false;
    [SerializeField, Tooltip("On which axis should the hands rotate")] private Axis _handRotationAxis = Axis.X;

    [Header("Animation configuration")]
    [SerializeField, Tooltip("When should the clock start")] private ClockTime _startTime;
    [SerializeField, Tooltip("When should the clock stop")] private BasicTime _endTime;
    [SerializeField, Tooltip("If this is true, end time is the time that passes during duration, the clock would then stop at startime + endtime.")] private bool _endTimeAsTimePassed = true;
    [SerializeField, Tooltip("The real time that should pass in minutes")] private float _duration;
    [SerializeField, Tooltip("Don't change this value, it shows by how much time the clock changes (endTime - startTime)")] private BasicTime _passTime;


    //Hours to degrees constant
    const float _hoursToDegrees = 360 / 12f;
    //Minutes to degrees constant
    const float _minutesToDegrees = 360 / 60f;
    //Tween name for easy manipulation
    const string _hourTween = "HourRotate";
    const string _minuteTween = "MinuteRotate";
    const string _secondTween = "SecondRotate";

    public delegate void OnFinishedClock();
    /// <summary>
    /// Multicast: SetUpClock adds to it and OnFinishedClockInternal clears it after one call.
    /// </summary>
    private OnFinishedClock _onFinishedClock;

    #endregion

    #region LifeCycle

    private PlayerControls _controls;

    void Awake()
    {
        // Starts at zero so that StartClockAnimation sees no span until one is computed.
        _passTime = new BasicTime(0, 0, 0);
    }
    void Start()
    {
        // Without all three hand references the component switches itself off.
        if (_hourHand == null || _minuteHand == null || _secondHand == null)
        {
            enabled = false;
            return;
        }
    }

    #endregion

    #region Setup

    private void OnValidate()
    {
        // Runs in the editor on inspector changes, so the model previews the start time and
        // _passTime shows the computed span.
        SetModelToStartTime();
        CalculateTimePassed();
    }

    /// <param name="duration">The duration in minutes</param>
    public void SetUpClock(ClockTime start, BasicTime end, float duration, bool endTimeAsPassTime = true, OnFinishedClock onFinishedClock = null)
    {
        // Only stores the values; nothing moves until StartClock is called.
        _startTime = start;
        _endTime = end;
        _duration = duration;
        _endTimeAsTimePassed = endTimeAsPassTime;

        if(onFinishedClock != null)
        {
            // Adds rather than replaces, so repeated setups before a finish stack callbacks that
            // all fire together.
            _onFinishedClock += onFinishedClock;
        }
    }

    public void StartClock()
    {
        SetModelToStartTime();
        CalculateTimePassed();
        StartClockAnimation();
    }

    /// <summary>
    /// Calculates how much the clock should pass
    /// </summary>
    private void CalculateTimePassed()
    {
        // In this mode the end time is the span itself, copied so that later edits to _endTime
        // don't change it.
        if(_endTimeAsTimePassed)
        {
            _passTime = new BasicTime(_endTime.hours, _endTime.minutes, _endTime.seconds);
            return;
        }

        // Otherwise the span is the forward distance from start to end on a 24-hour day, borrowing
        // like a subtraction. For 22:50:40 to 01:10:20, hours are 24-22+1=3 and the minute borrow
        // makes 2; minutes are 60-50+10=20 and the second borrow makes 19; seconds are
        // 60-40+20=40, giving 2:19:40.
        _passTime.hours = _startTime.hours <= _endTime.hours ? _endTime.hours - _startTime.hours : 24 - _startTime.hours + _endTime.hours;
        if (_startTime.minutes > _endTime.minutes)
        {
            //if time has looped to 0 ie. 24-0hours-0minutes
            //to 0hours-0minutes
            //add full day
            if (_passTime.hours <= 0)
            {
                // For 10:30:00 to 10:20:00 the hours are 0, so the borrow first adds a day, giving
                // 23:50:00.
                _passTime.hours += 24;
            }

            _passTime.hours -= 1;
        }

        _passTime.minutes = _startTime.minutes <= _endTime.minutes ? _endTime.minutes - _startTime.minutes : 60 - _startTime.minutes + _endTime.minutes;
        if (_startTime.seconds > _endTime.seconds)
        {
            //if time has looped to 0  
            if (_passTime.hours <= 0 && _passTime.minutes <= 0)
            {
                //add full day
                _passTime.hours += 24;
            }

            //if time has looped to 0 ie. 24-0hours-0minutes
            //to 0hours-0minutes
            if (_passTime.minutes <= 0)
            {
                // With zero minutes the borrow comes from the hours, so 10:00:30 to 11:00:10 gives
                // 0:59:40.
                _passTime.minutes += 60;
                _passTime.hours -= 1;
            }

            _passTime.minutes--;
        }
        _passTime.seconds = _startTime.seconds <= _endTime.seconds ? _endTime.seconds - _startTime.seconds : 60 - _startTime.seconds + _endTime.seconds;
    }

    #endregion

    /// <summary>
    /// Sets the arms of the clock to startTime, so that animation can start from the correct point
    /// </summary>
    void SetModelToStartTime()
    {
        // Only the hour hand is required. At 15:30:00 it sits at (15+0.5)*30=465 degrees, the same
        // pose as 105, and the minute hand at 30*6=180. Because localRotation is set outright,
        // zero rotation reads as twelve o'clock.
        if (_startTime == null || _hourHand == null)
        {
            return;
        }

        //Set hour hand to correct rotation
        //Rotation is: startTime.hours + (startTime.minutes /60) + (startTime.seconds/3600) * degreses per hour(360degrees/12hours)
        _hourHand.localRotation = GetEulerRotation((_startTime.hours + (_startTime.minutes / 60f) + (_startTime.seconds / 3600f)) * _hoursToDegrees, _handRotationAxis);

        //Set minute hand if there is one
        if (_showMinutes == true && _minuteHand != null)
        {
            //Rotation is: startTime.minutes + (startTime.seconds/60) * degreses per minute(360degrees/60seconds)
            _minuteHand.localRotation = GetEulerRotation((_startTime.minutes + (_startTime.seconds / 60f)) * _minutesToDegrees, _handRotationAxis);
        }

        if (_showSeconds == true && _secondHand != null)
        {
            //Rotation is: startTime.seconds * degreses per second(360degrees/60seconds)
            _secondHand.localRotation = GetEulerRotation(_startTime.seconds * _minutesToDegrees, _handRotationAxis);
        }

        // Hands that aren't shown are hidden, even if they were posed above.
        if (_minuteHand != null)
        {
            _minuteHand.gameObject.SetActive(_showMinutes);
        }
        if (_secondHand != null)
        {
            _secondHand?.gameObject.SetActive(_showSeconds);
        }

        //If there are, kill the tweens if they already exist
        DOTween.Kill(_hourTween);
        // Killing by id stops any running animation so the next one starts from this pose. The ids
        // are plain strings, so this also reaches tweens of other Clock instances.
        DOTween.Kill(_minuteTween);
        DOTween.Kill(_secondTween);
    }

    private Quaternion GetEulerRotation(float rotation, Axis ax)
    {
        // Puts the angle on the chosen axis only, for an absolute rotation.
        return Quaternion.Euler(ax == Axis.X ? rotation : 0, ax == Axis.Y ? rotation : 0, ax == Axis.Z ? rotation : 0);
    }

    private Vector3 GetVectorRotaion(float rotation, Axis ax)
    {
        // Vector form for DOLocalRotate. With LocalAxisAdd the degrees are added to the current
        // rotation, so values over 360 give extra full turns instead of wrapping.
        return new Vector3(ax == Axis.X ? rotation : 0, ax == Axis.Y ? rotation : 0, ax == Axis.Z ? rotation : 0);
    }

    public void StartClockAnimation()
    {
        if (_hourHand == null || _startTime == null || _endTime == null)
        {
            return;
        }

        // A zero span creates no tween at all, so the finish callback never runs. A span of
        // 2:19:40 over a duration of 1 turns the hour hand by about (2+0.317+0.011)*30=69.8
        // degrees in 60 seconds.
        if (_passTime.hours > 0 || _passTime.minutes > 0 || _passTime.seconds > 0)
        {
            //Animate to the correct rotation
            //rotation is (passTime.hours + (passTime.minutes/60) + (passTime.seconds/3600)) * degrees per hour
            _hourHand.DOLocalRotate(GetVectorRotaion((_passTime.hours + (_passTime.minutes / 60f) + (_passTime.seconds / 3600f)) * _hoursToDegrees, _handRotationAxis),
                                          _duration * 60, RotateMode.LocalAxisAdd).SetEase(Ease.Linear).OnComplete(OnFinishedClockInternal).SetId(_hourTween);
        }

        if (_showMinutes == true)
        {
            // The minute hand only animates when the span has whole hours or minutes.
            if (_passTime.hours > 0 || _passTime.minutes > 0)
            {
                //Animate to the correct rotation
                //rotation is ((passTime.hours*60) + passTime.minutes + (passTime.seconds/60)) * degrees per minute
                _minuteHand.DOLocalRotate(GetVectorRotaion(((float)(_passTime.hours * 60) + _passTime.minutes + (_passTime.seconds / 60f)) * _minutesToDegrees, _handRotationAxis),
                                          _duration * 60, RotateMode.LocalAxisAdd).SetEase(Ease.Linear).OnComplete(OnFinishedClockInternal).SetId(_minuteTween);
            }
        }

        if (_showSeconds == true)
        {
            // For 2:19:40 the second hand gets 8380*6=50280 degrees, about 140 turns.
            if (_passTime.hours > 0 || _passTime.minutes > 0 || _passTime.seconds > 0)
            {
                //Animate to the correct rotation
                //rotation is ((passTime.hours*60*60) + passTime.minutes*60 + passTime.seconds) * degrees per second
                _secondHand.DOLocalRotate(GetVectorRotaion(((float)((_passTime.hours * 3600) + (_passTime.minutes * 60)) + _passTime.seconds) * _minutesToDegrees, _handRotationAxis),
                                          _duration * 60, RotateMode.LocalAxisAdd).SetEase(Ease.Linear).OnComplete(OnFinishedClockInternal).SetId(_secondTween);
            }
        }
    }

    private void OnFinishedClockInternal()
    {
        // Every tween shares one duration and calls this, so the callback runs for the first one
        // to finish and is already cleared for the rest.
        if(_onFinishedClock is null)
        {
            return;
        }
        _onFinishedClock();
        _onFinishedClock = null;
    }

    /// <summary>
    /// Pauses he tweening
    /// </summary>
    public void PauseClock()
    {
        DOTween.Pause(_hourTween);
        // The hour tween is always addressed; the others only when their hand is shown.
        if (_showMinutes == true)
        {
            DOTween.Pause(_minuteTween);
        }

        if (_showSeconds == true)
        {
            DOTween.Pause(_secondTween);
        }
    }

    public void ResumeClock()
    {
        DOTween.Play(_hourTween);
        if (_showMinutes == true)
        {
            DOTween.Play(_minuteTween);
        }

        if (_showSeconds == true)
        {
            DOTween.Play(_secondTween);
        }
    }
}
