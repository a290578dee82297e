/*
 * Resettable component that invokes its onReset event synchronously and reports a configurable
 * priority, Normal by default.
 */
using UnityEngine;
using UnityEngine.Events;
using Yarn.Unity;

public class ResetEvent : MonoBehaviour, IResettable
{
    public UnityEvent onReset;
    
    public YarnTask ResetObject()
    {
        onReset?.Invoke();
        return YarnTask.CompletedTask;
    }

    public ResetPriority priority = ResetPriority.Normal;
    
    public ResetPriority GetPriority()
    {
        return priority;
    }
}
