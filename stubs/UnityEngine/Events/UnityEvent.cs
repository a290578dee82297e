// Stand-in for UnityEngine.Events: UnityEvent with persistent (inspector-wired, set by the host through
// StandIn.Engine.AddPersistentListener) and runtime listeners (AddListener), invoked in that order.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    [Serializable]
    public abstract class UnityEventBase
    {
        internal readonly List<Delegate> _persistent = new();
        internal readonly List<Delegate> _runtime = new();
        public int GetPersistentEventCount() => _persistent.Count;
        public void RemoveAllListeners() => _runtime.Clear();
        protected void Add(Delegate d) => _runtime.Add(d);
        protected void Remove(Delegate d) => _runtime.Remove(d);
        protected List<Delegate> Listeners()
        {
            var all = new List<Delegate>(_persistent);
            all.AddRange(_runtime);
            return all;
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);
        public void RemoveListener(UnityAction call) => Remove(call);
        public void Invoke() { foreach (var d in Listeners()) ((UnityAction)d)(); }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void RemoveListener(UnityAction<T0> call) => Remove(call);
        public void Invoke(T0 arg0) { foreach (var d in Listeners()) ((UnityAction<T0>)d)(arg0); }
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) => Add(call);
        public void RemoveListener(UnityAction<T0, T1> call) => Remove(call);
        public void Invoke(T0 arg0, T1 arg1) { foreach (var d in Listeners()) ((UnityAction<T0, T1>)d)(arg0, arg1); }
    }
}
