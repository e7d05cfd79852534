// Stand-in for UnityEngine.Events: UnityEvent and UnityAction, invoking their listeners in order.
namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public partial class UnityEventBase { }
    public partial class UnityEvent : UnityEventBase { }
    public partial class UnityEvent<T0> : UnityEventBase { }
}
