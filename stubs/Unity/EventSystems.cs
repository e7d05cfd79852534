// Stand-in for Unity's event system (UnityEngine.EventSystems): the current selection, pointer
// event data and handler interfaces. Not the real package.
namespace UnityEngine.EventSystems
{
    public partial class UIBehaviour : MonoBehaviour { }
    public partial class EventSystem : UIBehaviour { }
    public partial class BaseEventData { }
    public partial class PointerEventData : BaseEventData { }
    public partial interface IEventSystemHandler { }
    public partial interface IPointerEnterHandler : IEventSystemHandler { }
    public partial interface IPointerExitHandler : IEventSystemHandler { }
    public partial interface IPointerMoveHandler : IEventSystemHandler { }
    public partial interface IPointerDownHandler : IEventSystemHandler { }
    public partial interface IPointerUpHandler : IEventSystemHandler { }
    public partial interface IPointerClickHandler : IEventSystemHandler { }
    public partial interface IDragHandler : IEventSystemHandler { }
    public partial interface ISubmitHandler : IEventSystemHandler { }
    public static partial class ExecuteEvents { }
}
