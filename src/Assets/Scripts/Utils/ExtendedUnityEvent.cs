using System.Threading;
using UnityEngine.Events;

[System.Serializable]
public class ExtendedUnityEvent : UnityEvent
{
    private int listenerCount = 0;

    public void AddListener(UnityAction call)
    {
        base.AddListener(call);
        Interlocked.Increment(ref listenerCount);
    }

    public void RemoveListener(UnityAction call)
    {
        base.RemoveListener(call);
        Interlocked.Decrement(ref listenerCount);
    }

    public int GetListenersCount()
    {
        return listenerCount + base.GetPersistentEventCount();
    }
}
