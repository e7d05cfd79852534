// Stand-in for UnityEngine.Events: UnityEvent and UnityAction, invoking their listeners in order.
// Not the real engine.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public abstract partial class UnityEventBase
    {
        /// <summary>
        /// Holds only listeners added at runtime, unlike Unity, which also invokes persistent calls
        /// serialized from the Inspector.
        /// </summary>
        internal readonly List<Delegate> _calls = new List<Delegate>();
    }

    [Serializable]
    public partial class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => _calls.Add(call);
        public void Invoke() { foreach (UnityAction c in _calls.ToArray()) c(); }
    }

    [Serializable]
    public partial class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => _calls.Add(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> c in _calls.ToArray()) c(arg0); }
    }
}
