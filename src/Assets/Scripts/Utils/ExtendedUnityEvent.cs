/*
 * Adds a listener count to UnityEvent. AddListener and RemoveListener hide the base methods and
 * track runtime listeners in a list and a counter. GetListenersCount adds the persistent listeners
 * set in the inspector.
 */
using System.Collections.Generic;
using System.Threading;
using UnityEngine.Events;

[System.Serializable]
public class ExtendedUnityEvent : UnityEvent
{
    private int listenerCount = 0;
    private readonly List<UnityAction> _addedListeners = new List<UnityAction>();

    /// <summary>
    /// These methods hide the base methods rather than override them, so only calls made through an
    /// ExtendedUnityEvent reference are counted.
    /// </summary>
    public void AddListener(UnityAction call)
    {
        base.AddListener(call);
        _addedListeners.Add(call);
        Interlocked.Increment(ref listenerCount);
    }

    public void RemoveListener(UnityAction call)
    {
        base.RemoveListener(call);
        // The count only drops when this instance had recorded the listener. A listener added
        // twice counts twice and needs two removals.
        if (_addedListeners.Remove(call)) Interlocked.Decrement(ref listenerCount);
    }

    public int GetListenersCount()
    {
        return listenerCount + base.GetPersistentEventCount();
    }
}
