// Stand-in for Unity's event system (UnityEngine.EventSystems): the current selection, pointer
// event data, handler interfaces and ExecuteEvents dispatching to them. The EventSystem also does
// the input module's part for the selection: each frame it sends the selected object an
// update-selected event and, unless that used it, a submit on Return/KeypadEnter/JoystickButton0.
// Not the real package.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public partial class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public partial class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> _systems = new List<EventSystem>();
        private GameObject _selected;
        private bool _selecting;

        /// <summary>The most recently enabled EventSystem; null when none is enabled.</summary>
        public static EventSystem current => _systems.Count > 0 ? _systems[0] : null;
        public GameObject currentSelectedGameObject => _selected ? _selected : null;

        protected virtual void OnEnable() { _systems.Remove(this); _systems.Insert(0, this); }
        protected virtual void OnDisable() => _systems.Remove(this);

        public void SetSelectedGameObject(GameObject selected)
        {
            // A call made while a selection is already in progress returns silently in this stub;
            // Unity logs an error first and then returns.
            if (_selecting || selected == _selected) return;
            _selecting = true;
            var data = new BaseEventData(this);
            var old = _selected;
            if (old) ExecuteEvents.Execute(old, data, ExecuteEvents.deselectHandler);
            _selected = selected;
            if (selected) ExecuteEvents.Execute(selected, data, ExecuteEvents.selectHandler);
            _selecting = false;
        }

        protected virtual void Update()
        {
            if (!_selected) return;
            var data = new BaseEventData(this);
            ExecuteEvents.Execute(_selected, data, ExecuteEvents.updateSelectedHandler);
            // The submit keys are fixed here; Unity's standalone input module reads its
            // configurable Submit input instead.
            if (!data.used && _selected && (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) || Input.GetKeyDown(KeyCode.JoystickButton0)))
                ExecuteEvents.Execute(_selected, new BaseEventData(this), ExecuteEvents.submitHandler);
        }
    }

    public partial class BaseEventData
    {
        /// <summary>
        /// The event system argument is not kept in this stub; Unity's BaseEventData stores it and
        /// derives currentInputModule and selectedObject from it.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
        public bool used { get; private set; }
        public void Use() => used = true;
    }

    public partial class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 position;
        public Vector2 delta;
        public InputButton button;
        public Camera pressEventCamera;
    }

    public partial interface IEventSystemHandler { }
    public partial interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public partial interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public partial interface IPointerMoveHandler : IEventSystemHandler { void OnPointerMove(PointerEventData eventData); }
    public partial interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public partial interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public partial interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public partial interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }
    public partial interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public partial interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public partial interface IUpdateSelectedHandler : IEventSystemHandler { void OnUpdateSelected(BaseEventData eventData); }

    public static partial class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        /// <summary>
        /// Event data that is not a PointerEventData throws InvalidCastException here; Unity's
        /// validation throws ArgumentException instead.
        /// </summary>
        public static EventFunction<IPointerDownHandler> pointerDownHandler => (h, d) => h.OnPointerDown((PointerEventData)d);
        public static EventFunction<ISubmitHandler> submitHandler => (h, d) => h.OnSubmit(d);
        public static EventFunction<ISelectHandler> selectHandler => (h, d) => h.OnSelect(d);
        public static EventFunction<IDeselectHandler> deselectHandler => (h, d) => h.OnDeselect(d);
        public static EventFunction<IUpdateSelectedHandler> updateSelectedHandler => (h, d) => h.OnUpdateSelected(d);

        /// <summary>Calls <paramref name="functor"/> on every active and enabled component of the active
        /// <paramref name="target"/> that implements <typeparamref name="T"/>; true when any did.</summary>
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            if (target == null || !target.activeInHierarchy) return false;
            var handlers = new List<T>();
            foreach (var c in target.GetComponents<Component>())
                if (c is T h && (!(c is Behaviour b) || b.isActiveAndEnabled)) handlers.Add(h);
            foreach (var h in handlers)
            {
                try { functor(h, eventData); }
                catch (System.Exception ex) { Debug.LogException(ex); }
            }
            return handlers.Count > 0;
        }
    }
}
