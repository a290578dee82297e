/*
 * Gates a UnityEvent behind a pass or fail decision each time Interact is called, and reports
 * every decision through onInteracted. The decision comes from debugPass first, then from a value
 * pushed earlier with SetImmediateCheck, and only otherwise from the conditions delegate that
 * other code subscribes to.
 */
using System;
using UnityEngine;
using UnityEngine.Events;

public class ConditionalInteraction : MonoBehaviour
{
    public delegate bool Condition();
    [SerializeField] private UnityEvent _onConditionPassed;
    
    [Header("Immediate check settings")]
    [SerializeField] private UnityEvent _onConditionPassedImmediate;
    [SerializeField] private UnityEvent _onConditionNotPassedImmediate;

    /// <summary>
    /// When several methods are subscribed, the result is the last one's return value, as with any
    /// multicast delegate.
    /// </summary>
    public Condition conditions;
    private bool _immediateCondition;
    private bool _immediateCheck;

    public event Action<bool> onInteracted;

    public bool debugPass;

    private void Start()
    {
        // Cleared at Start, so only a value set during play forces a pass.
        debugPass = false;
    }

    /// <summary>
    /// Fires the matching immediate event right away. After the first call, Interact uses the
    /// stored value and no longer asks the conditions delegate.
    /// </summary>
    public void SetImmediateCheck(bool check)
    {
        _immediateCondition = check;
        _immediateCheck = true;
        if (check && _onConditionPassedImmediate != null)
        {
            _onConditionPassedImmediate.Invoke();
        } else if (!check && _onConditionNotPassedImmediate != null)
        {
            _onConditionNotPassedImmediate.Invoke();
        }
    }
    
    public void Interact()
    {
        // With no pass event, nothing runs and onInteracted is not raised.
        if (_onConditionPassed == null)
        {
            return;
        }

        if (debugPass)
        {
            onInteracted?.Invoke(true);
            _onConditionPassed.Invoke();
            return;
        }
        
        if (_immediateCheck)
        {
            onInteracted?.Invoke(_immediateCondition);
            
            if (_immediateCondition)
            {
                _onConditionPassed.Invoke();  
            }

            return;
        }
        
        if (conditions != null)
        {
            bool result = conditions();
            onInteracted?.Invoke(result);

            if (result)
            {
                _onConditionPassed.Invoke();
            }
            else
            {
                ConDebug.Log($"Conditions for interaction {name} were not met.");
            }
        }
        else
        {
            ConDebug.LogWarning($"No conditions registered in {name}, are you sure you haven't forgotten to subscribe to the delegate?");
        }
    }
}
